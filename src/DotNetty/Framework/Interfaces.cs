/*
 * Contracts for the server handler's collaborators. Workers claim and answer WebSocket commands or
 * HTTP requests. One service rebinds a socket by token. Two trigger sets cover WebSocket lifecycle
 * events and the stages of an HTTP request.
 */
using DotNetty.Framework.BaseModel;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using System;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    /// <summary>
    /// Answers the WebSocket commands it claims.
    /// </summary>
    public interface IChannelWorker
    {
        int SecondOfTimeOut { get; set; }
        Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage;
        /// <summary>
        /// A worker is asked whether it claims a message, and DoWorking is meant for the messages
        /// it claims.
        /// </summary>
        bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage;
    }

    /// <summary>
    /// Answers the HTTP requests it claims.
    /// </summary>
    public interface IHttpWorker
    {
        int SecondOfTimeOut { get; set; }
        Task DoWorking<THttpContext>(THttpContext context) where THttpContext : AbstractHttpContext, new();
        bool IsUseWorking<THttpContext>(THttpContext context) where THttpContext : AbstractHttpContext, new();
    }

    /// <summary>
    /// Binds a socket again to the channel of the token it came back with.
    /// </summary>
    public interface IBindChannelInfo
    {
        /// <summary>
        /// The token arrives here as a string, whereas ExtendClientInfo stores a bound socket's
        /// token as a Guid.
        /// </summary>
        Task BindAsync(IChannelHandlerContext context, string token);
    }

    public interface IWebSocketEventTriggered<TMessage>
        where TMessage : AbstractMessage
    {
        void OnConnect(IChannelHandlerContext context);
        void OnMessage(IChannelHandlerContext context, TMessage message);
        void OnClose(IChannelHandlerContext context);
        void OnError(IChannelHandlerContext context, OnExceptionContext exceptionContext);
        /// <summary>
        /// DotNettyService assigns this to ExtendClientGroup.OnSendMessage, so it is called with a
        /// topic's channel group and each message that the topic's stream pushes.
        /// </summary>
        void OnSendMessage(IChannelGroup group, string messageOfString);
        void UserEventTriggered(IChannelHandlerContext context, object evt);
    }

    public interface IHttpEventTriggered<THttpContext>
        where THttpContext : AbstractHttpContext, new()
    {
        void Before(THttpContext httpContext);
        /// <summary>
        /// ActionAsync is the only asynchronous stage among the four HTTP hooks.
        /// </summary>
        Task ActionAsync(THttpContext httpContext);
        void After(THttpContext httpContext);
        void Error(THttpContext httpContext, Exception exception);
    }

    /// <summary>
    /// Carries the exception that is handed to OnError.
    /// </summary>
    public class OnExceptionContext
    {
        public Exception Exception { get; set; }
    }
}
