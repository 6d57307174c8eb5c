// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Grain.Interfaces;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// A token (the grain's Guid) and the channel it was bound to.
    /// </summary>
    public class BuildChannelTokenGrain : Orleans.Grain, IBuildChannelToken
    {
        private string channel;

        public Task BindChannel(string channel)
        {
            this.channel = channel;
            return Task.CompletedTask;
        }

        public Task<string> GetChannel() => Task.FromResult(channel);

        public Task ClearToken()
        {
            channel = null;
            return Task.CompletedTask;
        }
    }
}
