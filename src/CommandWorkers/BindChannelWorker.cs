/*
 * Handles the "iTool Bind" family of commands once a cluster client is obtained, and otherwise
 * returns an Orleans-not-active error. For "iTool Bind Channel", the parameter is parsed as a
 * token and resolved through a grain to a channel name. The connection then subscribes to each of
 * that channel's subscriptions, binds the channel and marks it online, and the subscription list
 * is returned. For "iTool Bind ChannelInfo", the parameter is stored as info on the channel
 * already bound to this connection and echoed back.
 */
using Core.Framework;
using DotNetty.Framework;
using DotNetty.Transport.Channels;
using Grain.Interfaces;
using Orleans;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    /// <summary>
    /// 绑定与解绑频道
    /// </summary>
    public class BindChannelWorker : BaseChannelWorker, IChannelWorker
    {
        /// <summary>
        /// Read by the dispatcher as the wait limit for DoWorking; the default 10 becomes a 10000
        /// ms wait.
        /// </summary>
        public int SecondOfTimeOut { get; set; } = 10;
        /// <summary>
        /// Only its Title is used here, passed to GoOnline when a channel is bound.
        /// </summary>
        private ConfigInfo config = null;
        public BindChannelWorker(ConfigInfo config)
        {
            this.config = config;
        }

        /// <summary>
        /// 工作
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="context">响应上下文</param>
        /// <returns></returns>
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            object resultData = null;
            if (GetClusterClient(out IClusterClient clusterClient))
            {
                // Matching is exact after normalization, whereas IsUseWorking only checks the
                // prefix, so a command like "iTool Bind Other" reaches here, matches neither
                // branch and gets a response with null data.
                if (bindChannel(context.Message))
                {
                    // The parameter is a channel token (the WSToken of a login): only the channel it was given for is bound.
                    Guid.TryParse(context.Message.Parameter, out Guid token);
                    string channel = await clusterClient.GetGrain<IBuildChannelToken>(token).GetChannel();
                    // A token that resolves to no channel stops here, before any subscription or
                    // binding is done.
                    if (string.IsNullOrWhiteSpace(channel))
                        return GetErrorResponseOfParameterValidationFailed(context, "Token is invalid");
                    var grain = clusterClient.GetGrain<IChannelService>(channel);
                    List<string> subscribes = await grain.GetSubscribes();
                    foreach (var item in subscribes)
                    {
                        // Subscriptions are added before the channel is bound, and GoOnline runs
                        // only after both.
                        context.ChannelHandlerContext.Subscribe(item, clusterClient);
                    }
                    context.ChannelHandlerContext.BindChannel(channel, token, clusterClient);
                    await grain.GoOnline(config.Title);
                    resultData = subscribes;
                }
                else if (bindChannelInfo(context.Message))
                {
                    // Expects a channel already bound to this connection, as done in the Bind
                    // Channel branch.
                    string channel = context.ChannelHandlerContext.GetChannel();
                    var grain = clusterClient.GetGrain<IChannelService>(channel);
                    await grain.SetChannelInfo(context.Message.Parameter);
                    // The stored info is returned unchanged as the response data.
                    resultData = context.Message.Parameter;
                }
            }
            else
            {
                //Orleans连接失败
                return GetErrorResponseOfOrleansNotActive(context);
            }
            //响应结果
            return GetWorkResponse(context, resultData);
        }
        /// <summary>
        /// 该工作者要处理的数据的条件
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool IsUseWorking<TMessage>(TMessage message)
            where TMessage : AbstractMessage
        {
            // Both sides are normalized the same way, so "  ITOOL BIND Channel " passes this
            // prefix test.
            return TrimAndToLower(message.CommandText).StartsWith(TrimAndToLower("iTool Bind"));
        }
        /// <summary>
        /// 是否来自commandText
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool bindChannel<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Bind Channel");
        }
        /// <summary>
        /// 是否处理绑定用户信息
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool bindChannelInfo<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Bind ChannelInfo");
        }
    }
}
