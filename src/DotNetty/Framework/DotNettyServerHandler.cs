/*
 * ChannelRead sorts each inbound message into an HTTP request, a WebSocket frame, or something
 * passed on down the pipeline. The per-connection isWebSocket flag, set during the upgrade,
 * decides whether later close and error events go to the WebSocket trigger. Text and binary frames
 * are read as UTF-8 JSON into TMessage and handed to OnMessage. Plain HTTP requests run through
 * the trigger's Before, ActionAsync and After steps, or Error on failure, then get one response
 * with Connection: close. A token query parameter on the upgrade request binds the channel in the
 * background.
 */
using DotNetty.Codecs.Http;
using DotNetty.Codecs.Http.WebSockets;
using DotNetty.Framework.BaseModel;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    /// <summary>
    /// One per connection: a request with "Upgrade: websocket" turns it into a WebSocket, any other request is
    /// answered over HTTP and the connection closed.
    /// </summary>
    internal class DotNettyServerHandler<TMessage, THttpContext> : ChannelHandlerAdapter
        where TMessage : AbstractMessage
        where THttpContext : AbstractHttpContext, new()
    {
        private readonly IWebSocketEventTriggered<TMessage> webSocketTrigger;
        private readonly IHttpEventTriggered<THttpContext> httpTrigger;
        private readonly IBindChannelInfo bindChannelInfo;
        /// <summary>
        /// Set only when a request is upgraded and never cleared, so it tells whether this
        /// connection became a WebSocket.
        /// </summary>
        private bool isWebSocket;

        public DotNettyServerHandler(IWebSocketEventTriggered<TMessage> webSocketTrigger, IHttpEventTriggered<THttpContext> httpTrigger, IBindChannelInfo bindChannelInfo)
        {
            this.webSocketTrigger = webSocketTrigger;
            this.httpTrigger = httpTrigger;
            this.bindChannelInfo = bindChannelInfo;
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            if (message is FullHttpRequest request)
            {
                if (string.Equals(request.GetHeader(HttpHeaderNames.Upgrade), "websocket", StringComparison.OrdinalIgnoreCase))
                    Upgrade(context, request);
                else
                    _ = AnswerHttpAsync(context, request);
            }
            else if (message is WebSocketFrame frame)
            {
                ReadFrame(context, frame);
            }
            else
            {
                // Messages that are neither requests nor frames go unchanged to the next handler.
                context.FireChannelRead(message);
            }
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            if (isWebSocket)
                webSocketTrigger.OnClose(context);
            context.FireChannelInactive();
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            if (isWebSocket)
            {
                webSocketTrigger.OnError(context, new OnExceptionContext { Exception = exception });
            }
            else
            {
                Console.WriteLine($"pelreVia> HTTP connection error: {exception.Message}");
                // A failing HTTP connection is only logged and closed, with no trigger involved.
                context.CloseAsync();
            }
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            // Reader idleness closes any connection. Other events, including other idle states, go
            // to the WebSocket trigger even on an HTTP connection.
            if (evt is IdleStateEvent idle && idle.State == IdleState.ReaderIdle)
                context.CloseAsync();
            else
                webSocketTrigger.UserEventTriggered(context, evt);
        }

        private void Upgrade(IChannelHandlerContext context, FullHttpRequest request)
        {
            WebSocketServerHandshaker.HandshakeAsync(context.Channel, request);
            // The flag is set right after the handshake call, so close and error events from then
            // on go to the WebSocket trigger.
            isWebSocket = true;
            webSocketTrigger.OnConnect(context);

            // For "/ws?token=a%20b" the token is "a b".
            var token = GetQueryValue(request.Uri, "token");
            if (!string.IsNullOrEmpty(token))
                _ = BindAsync(context, token);
        }

        private async Task BindAsync(IChannelHandlerContext context, string token)
        {
            // The bind runs without being awaited by the caller, so its failure is only logged and
            // the socket stays open.
            try
            {
                await bindChannelInfo.BindAsync(context, token);
            }
            catch (Exception e)
            {
                Console.WriteLine($"pelreVia> Bind of token {token} failed: {e.Message}");
            }
        }

        private void ReadFrame(IChannelHandlerContext context, WebSocketFrame frame)
        {
            switch (frame)
            {
                case PingWebSocketFrame _:
                    // The pong takes over the ping's payload, and with it the release.
                    context.WriteAndFlushAsync(new PongWebSocketFrame(frame.Content));
                    return;
                case CloseWebSocketFrame _:
                    // The close frame goes back as the answer, then the connection closes.
                    context.WriteAndFlushAsync(frame).ContinueWith(_ => context.CloseAsync());
                    return;
                case TextWebSocketFrame _:
                case BinaryWebSocketFrame _:
                    // The text is copied out before Release, because the buffer cannot be read
                    // once it is released.
                    var text = frame.Content.ToString(Encoding.UTF8);
                    frame.Release();
                    OnText(context, text);
                    return;
                default:
                    // Other frame kinds, such as continuation frames, are released and dropped.
                    frame.Release();
                    return;
            }
        }

        private void OnText(IChannelHandlerContext context, string text)
        {
            TMessage message;
            try
            {
                // Bad JSON is reported through OnError while the connection stays open.
                message = JsonConvert.DeserializeObject<TMessage>(text);
            }
            catch (Exception e)
            {
                webSocketTrigger.OnError(context, new OnExceptionContext { Exception = e });
                return;
            }
            // The text "null" deserializes to null and is ignored.
            if (message != null)
                webSocketTrigger.OnMessage(context, message);
        }

        private async Task AnswerHttpAsync(IChannelHandlerContext context, FullHttpRequest request)
        {
            // "/api/x?a=1" splits into Path "/api/x" and QueryString "a=1".
            int query = request.Uri.IndexOf('?');
            var httpContext = new THttpContext
            {
                Method = request.Method,
                Path = query < 0 ? request.Uri : request.Uri.Substring(0, query),
                QueryString = query < 0 ? "" : request.Uri.Substring(query + 1),
                Body = request.Body.Length > 0 ? Encoding.UTF8.GetString(request.Body) : null
            };

            try
            {
                // If Before throws, ActionAsync and After are skipped and Error handles the
                // exception.
                httpTrigger.Before(httpContext);
                await httpTrigger.ActionAsync(httpContext);
                httpTrigger.After(httpContext);
            }
            catch (Exception e)
            {
                try
                {
                    httpTrigger.Error(httpContext, e);
                }
                catch (Exception error)
                {
                    // If Error itself throws, the reply becomes a 500 carrying that exception's
                    // message.
                    httpContext.ResponseStatus = HttpResponseStatus.InternalServerError;
                    httpContext.ResponseBody = error.Message;
                }
            }

            // An unset status means 200 OK. An unset encoding means UTF-8, and a null body is sent
            // empty.
            var response = new FullHttpResponse(httpContext.ResponseStatus ?? HttpResponseStatus.OK);
            foreach (var header in httpContext.ResponseHeader)
            {
                response.Headers[header.Key] = header.Value;
            }
            // This is set after the workers' headers, so it overrides any Connection header they
            // chose.
            response.Headers[HttpHeaderNames.Connection] = "close";
            response.Body = (httpContext.ResponseEncoding ?? Encoding.UTF8).GetBytes(httpContext.ResponseBody ?? "");

            try
            {
                await context.WriteAndFlushAsync(response);
            }
            finally
            {
                // The connection is closed even when the write fails.
                await context.CloseAsync();
            }
        }

        /// <summary>
        /// The unescaped value of a query parameter of the uri, or null.
        /// </summary>
        private static string GetQueryValue(string uri, string name)
        {
            int query = uri.IndexOf('?');
            if (query < 0)
                return null;
            foreach (var pair in uri.Substring(query + 1).Split('&'))
            {
                int equals = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped, the name is compared
                // ignoring case, and the first match wins, so "?Token=a&token=b" gives "a".
                if (equals > 0 && string.Equals(pair.Substring(0, equals), name, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            return null;
        }
    }
}
