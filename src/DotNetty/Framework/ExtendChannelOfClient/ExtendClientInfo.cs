using Core.Framework;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;
using Orleans;
using Orleans.Streams;
using System;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    /// <summary>
    /// The channel and token a socket is bound to; a bound socket receives what the cluster pushes on its channel's stream.
    /// </summary>
    public static class ExtendClientInfo
    {
        /// <summary>
        /// The namespace of the string streams that carry what the cluster pushes to a channel or topic (stream id = name.ToGuid()).
        /// </summary>
        public const string StreamNamespace = "ChannelOfClient";

        private static readonly AttributeKey<string> channelKey = AttributeKey<string>.ValueOf("channel");
        private static readonly AttributeKey<string> tokenKey = AttributeKey<string>.ValueOf("channelToken");
        private static readonly AttributeKey<StreamSubscriptionHandle<string>> handleKey = AttributeKey<StreamSubscriptionHandle<string>>.ValueOf("channelStream");

        public static void BindChannel(this IChannelHandlerContext context, string channel, Guid token, IClusterClient cluster)
        {
            ClearChannel(context.Channel);
            var socket = context.Channel;
            socket.GetAttribute(channelKey).Set(channel);
            socket.GetAttribute(tokenKey).Set(token.ToString());
            StreamSubscriptionHandle<string> handle = null;
            Wait(async () => handle = await GetStream(cluster, channel)
                .SubscribeAsync((message, _) => context.WriteAndFlushAsyncOfBinaryAsync(message)));
            socket.GetAttribute(handleKey).Set(handle);
        }

        public static string GetChannel(this IChannelHandlerContext context) => GetChannel(context.Channel);

        public static string GetChannel(IChannel channel) => channel.GetAttribute(channelKey).Get();

        public static Guid GetChannelToken(this IChannelHandlerContext context)
        {
            return Guid.TryParse(context.Channel.GetAttribute(tokenKey).Get(), out var token) ? token : Guid.Empty;
        }

        public static void ClearChannel(this IChannelHandlerContext context) => ClearChannel(context.Channel);

        public static void ClearChannel(IChannel channel)
        {
            channel.GetAttribute(channelKey).Remove();
            channel.GetAttribute(tokenKey).Remove();
            var handle = channel.GetAttribute(handleKey).GetAndRemove();
            if (handle != null)
                Wait(handle.UnsubscribeAsync);
        }

        /// <summary>
        /// Waits for a call of the cluster client off the caller's thread: a worker runs on DotNetty's event loop,
        /// where the call's continuation would be queued behind the wait.
        /// </summary>
        internal static void Wait(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();

        internal static IAsyncStream<string> GetStream(IClusterClient cluster, string name)
        {
            return cluster.GetStreamProvider(AppSetting.GetValue("RabbitMQ:NameOfStream"))
                .GetStream<string>(name.ToGuid(), StreamNamespace);
        }
    }
}
