/*
 * Handles commands starting with "iTool Developer": login, list, add and remove of developer
 * accounts through a developer grain keyed 0. A successful login first publishes the user's name
 * and face image on a channel grain keyed by the user name. It then creates a token, re-subscribes
 * this connection to the channel's stored topics, binds the connection to the channel and
 * announces the channel online under this server's configured title. Only that login path returns
 * the token-bearing response. All other paths, including an unrecognised subcommand, return
 * GetWorkResponse with whatever result holds, possibly null.
 */
using Core.Framework;
using DotNetty.Framework;
using Grain.Interfaces;
using Grain.State.StateEntitys;
using System;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    /// <summary>
    /// 开发者成员
    /// </summary>
    public class DeveloperMemberWorker : BaseChannelWorker, IChannelWorker
    {
        /// <summary>
        /// Only its Title is read, as the name passed to GoOnline.
        /// </summary>
        private ConfigInfo config;
        public int SecondOfTimeOut { get; set; } = 10;
        public DeveloperMemberWorker(ConfigInfo config)
        {
            this.config = config;
        }
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {

            object result = null;
            if (GetClusterClient(out var cluster))
            {
                IDeveloperMember memberGrain = cluster.GetGrain<IDeveloperMember>(0);
                // Parsed for every subcommand: login reads User and Password, add passes the whole
                // object, and remove reads User.
                Developer user = context.Message.GetParameterModel<Developer>();
                if (Login(context.Message))
                {
                    user = await memberGrain.Login(user.User, user.Password);
                    result = user;
                    // With a blank User, no channel is bound, and the method falls through to the
                    // plain response carrying the returned object.
                    if (!string.IsNullOrWhiteSpace(user.User))
                    {
                        var chan = cluster.GetGrain<IChannelService>(user.User);

                        await chan.SetChannelInfo(
                            new { name = user.Name, faceImg = user.FaceImg }.TryToJson());
                        // The token response returns here, skipping the plain response at the end.
                        Guid token = await BindChannel(cluster, user.User, context);
                        return GetWorkResponse(context, token, false, result);
                    }
                }
                else if (GetList(context.Message))
                {
                    result = await memberGrain.GetList();
                }
                else if (Add(context.Message))
                {
                    result = await memberGrain.Add(user);
                }
                else if (Remove(context.Message))
                {
                    result = await memberGrain.Remove(user.User);
                }
            }
            else
            {
                return GetErrorResponseOfOrleansNotActive(context);
            }
            return GetWorkResponse(context, result);
        }
        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).StartsWith(TrimAndToLower("iTool Developer"));
        }
        private bool Add<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).Equals(TrimAndToLower("iTool Developer Add"));
        }
        private bool Remove<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).Equals(TrimAndToLower("iTool Developer Remove"));
        }
        private bool Login<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).Equals(TrimAndToLower("iTool Developer Login"));
        }
        private bool GetList<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).Equals(TrimAndToLower("iTool Developer GetList"));
        }
        private async Task<Guid> BindChannel<TMessage>(Orleans.IClusterClient cluster, string channel, HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {
            // A fresh Guid keys a token grain, which is told which channel the token belongs to.
            Guid token = Guid.NewGuid();
            await cluster.GetGrain<IBuildChannelToken>(token).BindChannel(channel);
            var iChannel = cluster.GetGrain<IChannelService>(channel);
            //绑定频道
            var subscribes = await iChannel.GetSubscribes();
            // Restores the topic subscriptions saved on the channel grain, so subscriptions made
            // in earlier sessions apply to this connection too.
            foreach (string item in subscribes)
            {
                ExtendClientGroup.Subscribe(context.ChannelHandlerContext, item, cluster);
            }
            //初始化用户信息
            ExtendClientInfo.BindChannel(context.ChannelHandlerContext, channel, token, cluster);
            //上线通知
            await iChannel.GoOnline(config.Title);
            return token;
        }

    }
}
