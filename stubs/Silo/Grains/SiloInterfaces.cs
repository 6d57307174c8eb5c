// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program):
// grain interfaces used only inside the silo.
using Core.DataAccess.Model;
using Orleans;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// A topic (the grain's key): the channels that subscribed it and every message published to that name.
    /// </summary>
    public interface ITopic : IGrainWithStringKey
    {
        Task AddSubscriber(string channel);
        Task RemoveSubscriber(string channel);
        Task<List<string>> GetSubscribers();
        Task AddMessage(string text, DateTime time);
        Task<List<string>> GetMessages(Pagination pagination, DateTime minDateTime, DateTime maxDateTime);
    }

    /// <summary>
    /// What a channel (the grain's key, the same grain as IChannelService) keeps of a message it sent or received.
    /// </summary>
    public interface IChannelRecord : IGrainWithStringKey
    {
        Task Record(string partner, bool isGroup, string message, string text, DateTime time, bool isOwn);
    }
}
