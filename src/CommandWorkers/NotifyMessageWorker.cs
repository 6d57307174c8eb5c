/*
 * Serves session and message queries for the channel that ExtendClientInfo reports for the current
 * connection. IsUseWorking accepts exactly five command texts, and DoWorking dispatches among the
 * same five, all against the IChannelService grain keyed by that channel. Message retrieval reads
 * a NotifyMessageParameter and chooses among four grain calls by the group flag and by whether a
 * history bound is given. The channel-entry, channel-exit and session-removal commands pass the
 * raw message Parameter string and answer "1".
 */
using DotNetty.Framework;
using Grain.Interfaces;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    /// <summary>
    /// 获取消息
    /// </summary>
    public class NotifyMessageWorker : BaseChannelWorker, IChannelWorker
    {
        public int SecondOfTimeOut { get; set; } = 10;
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {
            object resultData = null;
            if (GetClusterClient(out var cluster))
            {
                // Every command acts on this connection's own channel; the request does not name
                // the querying channel.
                string channel = ExtendClientInfo.GetChannel(context.ChannelHandlerContext);
                IChannelService iChannelService = cluster.GetGrain<IChannelService>(channel);
                //获取频道会话列表
                if (GetSesstion(context.Message))
                {
                    resultData = await iChannelService.GetSesstion();
                }
                else if (GetMessage(context.Message))
                {

                    NotifyMessageParameter parameter = context.Message.GetParameterModel<NotifyMessageParameter>();
                    // Group and direct messages use different grain methods that take the same
                    // arguments.
                    if (parameter.IsGroup)
                    {
                        // MinHistoryDateTime is optional and selects the overload with an extra
                        // bound. MinDateTime is read with .Value on every path, so it must be
                        // present or Nullable throws InvalidOperationException. For example,
                        // IsGroup false with MinHistoryDateTime null calls GetMessage(Pagination,
                        // ReciveChannel, MinDateTime).
                        if (parameter.MinHistoryDateTime != null)
                        {
                            resultData = await iChannelService.GetMessageOfGroup(parameter.Pagination, parameter.ReciveChannel, parameter.MinDateTime.Value, parameter.MinHistoryDateTime.Value);
                        }
                        else
                        {
                            resultData = await iChannelService.GetMessageOfGroup(parameter.Pagination, parameter.ReciveChannel, parameter.MinDateTime.Value);
                        }
                    }
                    else
                    {
                        if (parameter.MinHistoryDateTime != null)
                        {
                            resultData = await iChannelService.GetMessage(parameter.Pagination, parameter.ReciveChannel, parameter.MinDateTime.Value, parameter.MinHistoryDateTime.Value);
                        }
                        else
                        {
                            resultData = await iChannelService.GetMessage(parameter.Pagination, parameter.ReciveChannel, parameter.MinDateTime.Value);
                        }
                    }
                }
                else if (IntoChannel(context.Message))
                {
                    // Parameter here is the raw string, not a deserialised model.
                    await iChannelService.IntoChannel(context.Message.Parameter);
                    resultData = "1";
                }
                else if (OutChannel(context.Message))
                {
                    await iChannelService.OutChannel(context.Message.Parameter);
                    resultData = "1";
                }
                else if (RemoveSesstionByChannel(context.Message))
                {
                    await iChannelService.RemoveSesstionByChannel(context.Message.Parameter);
                    resultData = "1";
                }
            }
            else
            {
                return GetErrorResponseOfOrleansNotActive(context);
            }
            // Reached for all five commands: a matched query returns the grain data, and the other
            // commands return "1".
            return GetWorkResponse(context, resultData);
        }

        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            // All five are exact matches, so other text with a shared prefix, such as "iTool Get
            // Foo", is not accepted here.
            return GetMessage(message) || GetSesstion(message) || IntoChannel(message) || RemoveSesstionByChannel(message) || OutChannel(message);
        }
        private bool GetMessage<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Get Message");
        }

        private bool GetSesstion<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Get Sesstion");
        }

        private bool IntoChannel<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Sesstion IntoChannel");
        }

        private bool OutChannel<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Sesstion OutChannel");
        }

        private bool RemoveSesstionByChannel<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Sesstion RemoveSesstionByChannel");
        }
    }
}
