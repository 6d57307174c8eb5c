// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using Grain.Interfaces;
using Grain.State.StateEntitys;
using Orleans;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// A channel: its topics, the gateways it is online on, its info, its sessions and its private messages.
    /// </summary>
    public class ChannelServiceGrain : Orleans.Grain, IChannelService, IChannelRecord
    {
        private readonly List<string> subscribes = new List<string>();
        private readonly HashSet<string> onlineTitles = new HashSet<string>();
        private readonly Dictionary<string, Sesstion> sesstions = new Dictionary<string, Sesstion>();
        private readonly MessageHistory history = new MessageHistory();
        private string channelInfo;
        private string currentChannel;

        private string Channel => this.GetPrimaryKeyString();

        public Task<List<string>> GetSubscribes() => Task.FromResult(subscribes.ToList());

        public async Task Subscribe(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return;
            if (!subscribes.Contains(topic))
                subscribes.Add(topic);
            await GrainFactory.GetGrain<ITopic>(topic).AddSubscriber(Channel);
        }

        public async Task UnSubscribe(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return;
            subscribes.Remove(topic);
            await GrainFactory.GetGrain<ITopic>(topic).RemoveSubscriber(Channel);
        }

        public Task GoOnline(string title)
        {
            onlineTitles.Add(title ?? string.Empty);
            return Task.CompletedTask;
        }

        public Task Offline(string title)
        {
            onlineTitles.Remove(title ?? string.Empty);
            return Task.CompletedTask;
        }

        public Task SetChannelInfo(string json)
        {
            channelInfo = json;
            return Task.CompletedTask;
        }

        public Task<List<Sesstion>> GetSesstion()
        {
            return Task.FromResult(sesstions.Values.OrderByDescending(s => s.LastDateTime).ToList());
        }

        public Task<List<string>> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime)
        {
            return GetMessage(pagination, reciveChannel, minDateTime, DateTime.MaxValue);
        }

        public Task<List<string>> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime)
        {
            return Task.FromResult(history.GetPage(reciveChannel ?? string.Empty, pagination, minDateTime, minHistoryDateTime));
        }

        public Task<List<string>> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime)
        {
            return GetMessageOfGroup(pagination, reciveChannel, minDateTime, DateTime.MaxValue);
        }

        public Task<List<string>> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime)
        {
            return GrainFactory.GetGrain<ITopic>(reciveChannel ?? string.Empty).GetMessages(pagination, minDateTime, minHistoryDateTime);
        }

        public Task IntoChannel(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                return Task.CompletedTask;
            currentChannel = channel;
            GetOrAddSesstion(channel, subscribes.Contains(channel)).UnreadCount = 0;
            return Task.CompletedTask;
        }

        public Task OutChannel(string channel)
        {
            if (currentChannel == channel)
                currentChannel = null;
            return Task.CompletedTask;
        }

        public Task RemoveSesstionByChannel(string channel)
        {
            sesstions.Remove(channel ?? string.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Private messages go to the history; every message updates the session with the partner, and one from
        /// the partner counts as unread unless this channel is in that session.
        /// </summary>
        public Task Record(string partner, bool isGroup, string message, string text, DateTime time, bool isOwn)
        {
            if (!isGroup)
                history.Add(partner, time, text);

            var sesstion = GetOrAddSesstion(partner, isGroup);
            sesstion.IsGroup = isGroup;
            sesstion.LastMessage = message;
            sesstion.LastDateTime = time;
            if (!isOwn && currentChannel != partner)
                sesstion.UnreadCount++;
            return Task.CompletedTask;
        }

        private Sesstion GetOrAddSesstion(string channel, bool isGroup)
        {
            if (!sesstions.TryGetValue(channel, out var sesstion))
            {
                sesstion = new Sesstion { Channel = channel, IsGroup = isGroup, LastDateTime = DateTime.Now };
                sesstions[channel] = sesstion;
            }
            return sesstion;
        }
    }
}
