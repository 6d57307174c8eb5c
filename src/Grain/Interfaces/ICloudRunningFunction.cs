using Core.DataAccess.Model;
using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// Runs a cloud function module (the grain's key): its default export or a named one.
    /// </summary>
    public interface ICloudRunningFunction : IGrainWithStringKey
    {
        Task<string> GetFunctionModulePath();
        Task<FunctionResult<object>> Invoke(string channel, object[] parameters);
        Task<FunctionResult<object>> InvokeExport(string channel, string name, object[] parameters);
    }
}
