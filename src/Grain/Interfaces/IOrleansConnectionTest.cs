/*
 * A Ping with no result; its completion shows that a grain call went through.
 */
using Orleans;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    public interface IOrleansConnectionTest : IGrainWithIntegerKey
    {
        Task Ping();
    }
}
