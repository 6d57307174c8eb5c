// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.Framework;
using DotNetty.Framework;
using DotNetty.Main.Message;
using DotNetty.Main.ModelOfRequest;
using Grain.Interfaces;
using Orleans;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Messages to a target (the grain's key): a channel, or a topic when some channel subscribed it.
    /// </summary>
    public class NotifyServiceGrain : Orleans.Grain, INotifyService
    {
        /// <summary>
        /// Records the message in the target's history (what GetMessageOfGroup reads), in the sessions of the sender
        /// and the receivers and, when private, in both channels' histories; then pushes it on the target's stream.
        /// </summary>
        public async Task Publish(string message, string senderChannel)
        {
            var target = this.GetPrimaryKeyString();
            var topic = GrainFactory.GetGrain<ITopic>(target);
            var subscribers = await topic.GetSubscribers();
            var isGroup = subscribers.Count > 0;

            var text = new NotifyMessageParameterOfCurrent().GetNotifyMessageOfString(
                new QueryMessageRequest { ToChannel = target, Parameter = message, IsGroup = isGroup }, senderChannel);
            var time = DateTime.Now;

            var records = new List<Task> { topic.AddMessage(text, time) };
            if (isGroup)
            {
                foreach (var subscriber in subscribers.Where(s => s != senderChannel))
                    records.Add(Record(subscriber, target, true, message, text, time, false));
            }
            else if (target != senderChannel)
            {
                records.Add(Record(target, senderChannel ?? string.Empty, false, message, text, time, false));
            }
            if (!string.IsNullOrWhiteSpace(senderChannel))
                records.Add(Record(senderChannel, target, isGroup, message, text, time, true));
            await Task.WhenAll(records);

            await GetStreamProvider(AppSetting.GetValue("RabbitMQ:NameOfStream"))
                .GetStream<string>(target.ToGuid(), ExtendClientInfo.StreamNamespace)
                .OnNextAsync(text);
        }

        private Task Record(string channel, string partner, bool isGroup, string message, string text, DateTime time, bool isOwn)
        {
            return GrainFactory.GetGrain<IChannelRecord>(channel).Record(partner, isGroup, message, text, time, isOwn);
        }
    }
}
