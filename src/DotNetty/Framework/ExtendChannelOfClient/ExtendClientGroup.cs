using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using Orleans;
using Orleans.Streams;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    /// <summary>
    /// The sockets of this gateway that subscribed a topic; the gateway takes the topic's stream once and hands
    /// what arrives to the group.
    /// </summary>
    public static class ExtendClientGroup
    {
        // Every use is under a lock on it.
        private static readonly Dictionary<string, ExtendChannelOfClient.TopicGroup> topics = new Dictionary<string, ExtendChannelOfClient.TopicGroup>();

        /// <summary>
        /// Set by the service: sends a pushed message to a group (IWebSocketEventTriggered.OnSendMessage).
        /// </summary>
        public static Action<IChannelGroup, string> OnSendMessage { get; set; }

        public static void Subscribe(this IChannelHandlerContext context, string topic, IClusterClient cluster)
        {
            lock (topics)
            {
                if (!topics.TryGetValue(topic, out var group))
                    topics[topic] = group = new ExtendChannelOfClient.TopicGroup(new DefaultChannelGroup(topic, context.Executor));
                group.Channels.Add(context.Channel);
                if (group.Handle == null)
                    ExtendClientInfo.Wait(async () => group.Handle = await ExtendClientInfo.GetStream(cluster, topic)
                        .SubscribeAsync((message, _) =>
                        {
                            OnSendMessage?.Invoke(group.Channels, message);
                            return Task.CompletedTask;
                        }));
            }
        }

        public static void UnSubscribe(this IChannelHandlerContext context, string topic)
        {
            lock (topics)
            {
                if (!topics.TryGetValue(topic, out var group))
                    return;
                group.Channels.Remove(context.Channel);
                if (group.Channels.Count == 0)
                {
                    topics.Remove(topic);
                    if (group.Handle != null)
                        ExtendClientInfo.Wait(group.Handle.UnsubscribeAsync);
                }
            }
        }
    }
}

namespace DotNetty.Framework.ExtendChannelOfClient
{
    /// <summary>
    /// A topic's sockets on this gateway and the gateway's subscription to the topic's stream.
    /// </summary>
    public class TopicGroup
    {
        public TopicGroup(IChannelGroup channels) => Channels = channels;

        public IChannelGroup Channels { get; }
        public StreamSubscriptionHandle<string> Handle { get; set; }
    }
}
