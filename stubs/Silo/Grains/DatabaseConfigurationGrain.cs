// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Grain.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Connection strings by title.
    /// </summary>
    public class DatabaseConfigurationGrain : Orleans.Grain, IDatabaseConfiguration
    {
        private readonly Dictionary<string, string> connections = new Dictionary<string, string>();

        public Task Register(string title, string connection)
        {
            connections[title ?? string.Empty] = connection;
            return Task.CompletedTask;
        }

        public Task Modify(string title, string connection) => Register(title, connection);

        public Task Remove(string title)
        {
            connections.Remove(title ?? string.Empty);
            return Task.CompletedTask;
        }

        public Task<string> GetConnactionByTitle(string title)
        {
            return Task.FromResult(connections.TryGetValue(title ?? string.Empty, out var connection) ? connection : null);
        }

        public Task<Dictionary<string, string>> GetConnactionList()
        {
            return Task.FromResult(new Dictionary<string, string>(connections));
        }
    }
}
