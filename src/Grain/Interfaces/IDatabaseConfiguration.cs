/*
 * Grain contract for a registry of database connection strings by title. GetConnactionList returns
 * every title together with its string.
 */
using Orleans;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// Database connection strings by title.
    /// </summary>
    public interface IDatabaseConfiguration : IGrainWithIntegerKey
    {
        Task Register(string title, string connection);
        Task Modify(string title, string connection);
        Task Remove(string title);
        Task<string> GetConnactionByTitle(string title);
        Task<Dictionary<string, string>> GetConnactionList();
    }
}
