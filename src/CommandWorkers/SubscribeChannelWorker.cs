/*
 * Subscribes or unsubscribes the caller's bound channel to a topic given as the raw message
 * Parameter. Each action updates both the channel grain, whose stored subscriptions
 * DeveloperMemberWorker replays on login, and the connection's group membership through
 * ExtendClientGroup. The topic is echoed back as the response data.
 */
using DotNetty.Framework;
using Grain.Interfaces;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    /// <summary>
    /// 订阅频道处理
    /// </summary>
    public class SubscribeChannelWorker : BaseChannelWorker, IChannelWorker
    {
        public int SecondOfTimeOut { get; set; } = 5;
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {
            string topic = context.Message.Parameter;
            string commandText = TrimAndToLower(context.Message.CommandText);
            if (GetClusterClient(out var cluster))
            {
                var channel = ExtendClientInfo.GetChannel(context.ChannelHandlerContext);
                // A connection that has not bound a channel fails validation here, before any
                // grain is touched.
                if (string.IsNullOrWhiteSpace(channel))
                {
                    return GetErrorResponseOfParameterValidationFailed(context, "channel is null");
                }
                var chanGrain = cluster.GetGrain<IChannelService>(channel);
                // IsUseWorking admits only the two exact texts, so any text not starting with the
                // subscribe prefix is the unsubscribe command.
                if (commandText.StartsWith(TrimAndToLower("iTool Subscribe")))
                {
                    await chanGrain.Subscribe(topic);
                    ExtendClientGroup.Subscribe(context.ChannelHandlerContext, topic, cluster);
                }
                else
                {
                    await chanGrain.UnSubscribe(topic);
                    ExtendClientGroup.UnSubscribe(context.ChannelHandlerContext, topic);
                }
            }
            else
            {
                // The topic is copied into Token before the error response is built.
                context.Message.Token = topic;
                return GetErrorResponseOfOrleansNotActive(context);
            }
            return GetWorkResponse(context, topic);

        }
        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            var commandText = TrimAndToLower(message.CommandText);
            return commandText.Equals(TrimAndToLower("iTool Subscribe Channel"))
                || commandText.Equals(TrimAndToLower("iTool UnSubscribe Channel"));
        }

    }
}
