using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// A token (the grain's Guid) that a socket can bind again to its channel.
    /// </summary>
    public interface IBuildChannelToken : IGrainWithGuidKey
    {
        Task BindChannel(string channel);
        Task<string> GetChannel();
        Task ClearToken();
    }
}
