// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Grain.Interfaces;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Answers the gateway's ping.
    /// </summary>
    public class OrleansConnectionTestGrain : Orleans.Grain, IOrleansConnectionTest
    {
        public Task Ping() => Task.CompletedTask;
    }
}
