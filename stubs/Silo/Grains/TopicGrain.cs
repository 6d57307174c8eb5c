// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// A topic: its subscribers and the history of what was published to it.
    /// </summary>
    public class TopicGrain : Orleans.Grain, ITopic
    {
        private readonly HashSet<string> subscribers = new HashSet<string>();
        private readonly MessageHistory history = new MessageHistory();

        public Task AddSubscriber(string channel)
        {
            subscribers.Add(channel);
            return Task.CompletedTask;
        }

        public Task RemoveSubscriber(string channel)
        {
            subscribers.Remove(channel);
            return Task.CompletedTask;
        }

        public Task<List<string>> GetSubscribers() => Task.FromResult(subscribers.ToList());

        public Task AddMessage(string text, DateTime time)
        {
            history.Add(null, time, text);
            return Task.CompletedTask;
        }

        public Task<List<string>> GetMessages(Pagination pagination, DateTime minDateTime, DateTime maxDateTime)
        {
            return Task.FromResult(history.GetPage(null, pagination, minDateTime, maxDateTime));
        }
    }
}
