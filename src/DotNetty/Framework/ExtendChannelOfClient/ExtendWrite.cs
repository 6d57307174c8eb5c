/*
 * Sends a message as one binary WebSocket frame of UTF-8 text, either to one socket or to a whole
 * channel group.
 */
using DotNetty.Buffers;
using DotNetty.Codecs.Http.WebSockets;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace DotNetty.Framework
{
    public static class ExtendWrite
    {
        /// <summary>
        /// Sends a string as it is, any other object as JSON, in a binary frame.
        /// </summary>
        public static Task WriteAndFlushAsyncOfBinaryAsync(this IChannelHandlerContext context, object message)
        {
            return context.WriteAndFlushAsync(ToFrame(message));
        }

        /// <summary>
        /// The frame is built once and the group writes it to every member channel.
        /// </summary>
        public static Task WriteAndFlushAsyncOfBinaryAsync(this IChannelGroup group, object message)
        {
            return group.WriteAndFlushAsync(ToFrame(message));
        }

        private static BinaryWebSocketFrame ToFrame(object message)
        {
            // A string is sent unquoted, so "hi" goes out as the bytes of hi. Any other object is
            // sent as JSON, so new { a = 1 } becomes {"a":1}, and null becomes null.
            var text = message as string ?? JsonConvert.SerializeObject(message);
            return new BinaryWebSocketFrame(Unpooled.WrappedBuffer(Encoding.UTF8.GetBytes(text)));
        }
    }
}
