/*
 * Grain contract listing cloud function modules and adding a temporary module for a channel, with
 * or without state.
 */
using Core.DataAccess.Model;
using Orleans;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    public interface IEditCloudFunctionList : IGrainWithIntegerKey
    {
        Task<List<Function>> GetFilesDetail();
        Task AddTemporaryFunction(bool isUseState, string moduleName, string channel);
    }
}
