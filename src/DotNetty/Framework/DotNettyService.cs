/*
 * Runs a DotNetty TCP server that speaks HTTP and WebSocket. StartAsync reads the config and the
 * trigger services from ProviderOfServices, so they must be registered before it is called. It
 * routes topic pushes from ExtendClientGroup to the WebSocket trigger's OnSendMessage, then binds
 * a listener whose sockets each get their own pipeline. ShutdownAsync closes the listener and then
 * stops both event loop groups.
 */
using Core.Framework;
using DotNetty.Codecs.Http;
using DotNetty.Framework.BaseModel;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    /// <summary>
    /// Serves WebSocket and HTTP on ConfigInfo.Port; the handlers come from ProviderOfServices.
    /// </summary>
    public class DotNettyService<TMessage, THttpContext>
        where TMessage : AbstractMessage
        where THttpContext : AbstractHttpContext, new()
    {
        /// <summary>
        /// One event loop thread accepts connections, while the worker group uses DotNetty's
        /// default thread count to run each accepted socket's pipeline.
        /// </summary>
        private readonly IEventLoopGroup bossGroup = new MultithreadEventLoopGroup(1);
        private readonly IEventLoopGroup workerGroup = new MultithreadEventLoopGroup();
        /// <summary>
        /// Set only when the bind succeeds, so it stays null if StartAsync was never run or threw;
        /// ShutdownAsync checks for that.
        /// </summary>
        private IChannel boundChannel;

        /// <summary>
        /// The services are those of ProviderOfServices, read when the server starts.
        /// </summary>
        public DotNettyService(IServiceCollection services)
        {
        }

        public async Task StartAsync()
        {
            var config = ProviderOfServices.GetService<ConfigInfo>();
            var webSocketTrigger = ProviderOfServices.GetService<IWebSocketEventTriggered<TMessage>>();
            var httpTrigger = ProviderOfServices.GetService<IHttpEventTriggered<THttpContext>>();
            var bindChannelInfo = ProviderOfServices.GetService<IBindChannelInfo>();
            // Assigned before binding so that topic pushes already have a sender;
            // ExtendClientGroup invokes it with ?., so pushes are dropped while it is unset.
            ExtendClientGroup.OnSendMessage = webSocketTrigger.OnSendMessage;

            var bootstrap = new ServerBootstrap()
                .Group(bossGroup, workerGroup)
                .Channel<TcpServerSocketChannel>()
                .ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
                {
                    // Reader idle time only, since writer and all-idle are 0. The handler is first
                    // so that every inbound read resets its timer.
                    channel.Pipeline.AddLast(new IdleStateHandler(config.HeartbeatTimeOutSeconds, 0, 0));
                    // Order matters: inbound bytes are decoded before they reach the server
                    // handler, and the handler's outbound responses pass back through the encoder.
                    channel.Pipeline.AddLast(new HttpRequestDecoder());
                    channel.Pipeline.AddLast(new HttpResponseEncoder());
                    // Each socket gets a new handler instance, but all instances share the same
                    // three services.
                    channel.Pipeline.AddLast(new DotNettyServerHandler<TMessage, THttpContext>(webSocketTrigger, httpTrigger, bindChannelInfo));
                }));
            try
            {
                // IPAddress.Any listens on every IPv4 interface.
                boundChannel = await bootstrap.BindAsync(IPAddress.Any, config.Port);
                Console.WriteLine($"pelreVia> DotNetty listening on port {config.Port}.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"pelreVia> DotNetty could not listen on port {config.Port}: {e.Message}");
                // The exception is rethrown so the caller sees the failure, and boundChannel stays
                // null.
                throw;
            }
        }

        /// <summary>
        /// Stops listening and shuts the event loops down with a short quiet period.
        /// </summary>
        public async Task ShutdownAsync()
        {
            // The listener is closed first so that no new sockets arrive while the loops wind
            // down. Each group stops after a 100 ms quiet period, or after 1 s at most.
            if (boundChannel != null)
                await boundChannel.CloseAsync();
            await Task.WhenAll(
                bossGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)),
                workerGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)));
        }
    }
}
