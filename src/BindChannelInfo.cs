/*
 * Binds an incoming socket to a cluster channel using a token. The token is parsed as a Guid, and
 * a token grain returns the channel name. If a name comes back, the socket is subscribed to each
 * group the channel grain lists, recorded locally as bound, and the channel is reported online
 * under this node's configured title. Nothing happens when the cluster ping fails or no channel
 * name is returned.
 */
using Core.Framework;
using DotNetty.Framework;
using DotNetty.Transport.Channels;
using DotNetty.Framework.ExtendChannelOfClient;
using Grain.Interfaces;
using Orleans;
using System;
using System.Threading.Tasks;
using DotNetty.OrleansClient;

namespace DotNetty.Main
{
    public class BindChannelInfo : IBindChannelInfo
    {
        OrleansClientConnaction iClient;
        private ConfigInfo config { get; set; }

        public BindChannelInfo()
        {
            config = ProviderOfServices.GetService<ConfigInfo>();
            iClient = ProviderOfServices.GetService<OrleansClientConnaction>();
        }
        public async Task BindAsync(IChannelHandlerContext context, string token)
        {

            if (iClient.IsServiceActive(out IClusterClient cluster))
            {
                // Guid.Parse throws FormatException for a token that is not a GUID, and BindAsync
                // does not catch it.
                Guid tokenGUID = Guid.Parse(token);
                var tokenGrain = cluster.GetGrain<IBuildChannelToken>(tokenGUID);
                var channel = await tokenGrain.GetChannel();

                if (!string.IsNullOrWhiteSpace(channel))
                {
                    await BindChannel(cluster, channel, context, tokenGUID);
                }
            }
        }

        private async Task BindChannel(IClusterClient cluster, string channel, IChannelHandlerContext context, Guid token)
        {
            var iChannel = cluster.GetGrain<IChannelService>(channel);

            var subscribes = await iChannel.GetSubscribes();
            foreach (var item in subscribes)
            {
                ExtendClientGroup.Subscribe(context, item, cluster);
            }

            ExtendClientInfo.BindChannel(context, channel, token, cluster);
            // Going online happens only after the subscriptions and the local binding are in
            // place.
            await iChannel.GoOnline(config.Title);
        }
    }
}
