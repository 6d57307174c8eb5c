// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Transport.Channels;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DotNetty.Codecs.Http.WebSockets
{
    /// <summary>
    /// The server side of the opening handshake of RFC 6455.
    /// </summary>
    public static class WebSocketServerHandshaker
    {
        private const string KeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Sec-WebSocket-Accept for a Sec-WebSocket-Key: base64(SHA1(key + GUID)).
        /// </summary>
        public static string ComputeAccept(string key)
        {
            return Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + KeyGuid)));
        }

        /// <summary>
        /// Answers the upgrade request with 101 and switches the pipeline from HttpRequestDecoder and
        /// HttpResponseEncoder to the frame decoder and encoder. Call it from a handler of the channel,
        /// on its event loop; it throws when the request has no Sec-WebSocket-Key.
        /// </summary>
        public static Task HandshakeAsync(IChannel channel, FullHttpRequest request)
        {
            var key = request.GetHeader(HttpHeaderNames.SecWebSocketKey);
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("The upgrade request has no Sec-WebSocket-Key.");

            var response = new FullHttpResponse(HttpResponseStatus.SwitchingProtocols);
            response.Headers[HttpHeaderNames.Upgrade] = "websocket";
            response.Headers[HttpHeaderNames.Connection] = "Upgrade";
            response.Headers[HttpHeaderNames.SecWebSocketAccept] = ComputeAccept(key);

            // On the event loop the response passes the HTTP encoder before this returns, so the
            // encoder can go at once and no frame written after it meets the HTTP encoder.
            channel.Pipeline.Replace<HttpRequestDecoder>(null, new WebSocketFrameDecoder());
            var written = channel.WriteAndFlushAsync(response);
            channel.Pipeline.Replace<HttpResponseEncoder>(null, new WebSocketFrameEncoder());
            return written;
        }
    }
}
