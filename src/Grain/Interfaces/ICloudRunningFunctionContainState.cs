using Core.DataAccess.Model;
using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// Runs the exports of a module with a state kept between calls; the key is stateKey_modulePath.
    /// </summary>
    public interface ICloudRunningFunctionContainState : IGrainWithStringKey
    {
        Task<FunctionResult<object>> InvokeExport(string name, string channel, object[] parameters);
    }
}
