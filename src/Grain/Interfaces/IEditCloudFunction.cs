using Core.DataAccess.Model;
using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// One cloud function module (the grain's key) as a script to read and write.
    /// </summary>
    public interface IEditCloudFunction : IGrainWithStringKey
    {
        Task<Function> GetDetail();
        Task Modify(string script);
        Task Remove();
        Task Edit(string script, string channel);
        Task ExitEditState(string script);
    }
}
