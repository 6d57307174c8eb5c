using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// Messages to a target (the grain's key): a channel, or a topic its subscribers receive.
    /// </summary>
    public interface INotifyService : IGrainWithStringKey
    {
        Task Publish(string message, string senderChannel);
    }
}
