/*
 * Grain contract for one channel, addressed by its string key, so every call reaches that
 * channel's grain. Message reads are paged by Pagination and take a lower time bound, and one
 * overload adds a second bound for history. The group forms read messages of a group. Sessions
 * come back as Sesstion records.
 */
using Core.DataAccess.Model;
using Grain.State.StateEntitys;
using Orleans;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// A channel (the grain's key): its subscriptions, info, gateways, sessions and messages.
    /// </summary>
    public interface IChannelService : IGrainWithStringKey
    {
        Task<List<string>> GetSubscribes();
        Task Subscribe(string topic);
        Task UnSubscribe(string topic);
        Task GoOnline(string title);
        Task Offline(string title);
        Task SetChannelInfo(string json);
        Task<List<Sesstion>> GetSesstion();
        Task<List<string>> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime);
        Task<List<string>> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime);
        Task<List<string>> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime);
        Task<List<string>> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime);
        Task IntoChannel(string channel);
        Task OutChannel(string channel);
        Task RemoveSesstionByChannel(string channel);
    }
}
