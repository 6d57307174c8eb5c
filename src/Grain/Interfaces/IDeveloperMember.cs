/*
 * Grain contract for developer accounts: login by user and password, listing, and adding and
 * removing with a bool result.
 */
using Grain.State.StateEntitys;
using Orleans;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    public interface IDeveloperMember : IGrainWithIntegerKey
    {
        Task<Developer> Login(string user, string password);
        Task<List<Developer>> GetList();
        Task<bool> Add(Developer developer);
        Task<bool> Remove(string user);
    }
}
