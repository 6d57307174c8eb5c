// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using System.Collections.Generic;
using System.IO;

namespace DotNetty.Codecs.Http.WebSockets
{
    /// <summary>
    /// Reads the frames of RFC 6455 (masked or not; 7, 16 or 64-bit lengths) and gives a whole message once
    /// its last fragment has arrived; control frames pass at once, even between fragments.
    /// </summary>
    public class WebSocketFrameDecoder : ByteToMessageDecoder
    {
        private int messageOpcode;
        private MemoryStream message;

        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            if (input.ReadableBytes < 2)
                return;

            int start = input.ReaderIndex;
            int first = input.GetByte(start);
            int second = input.GetByte(start + 1);
            bool masked = (second & 0x80) != 0;
            long length = second & 0x7F;
            int headLength = 2;
            if (length == 126)
            {
                if (input.ReadableBytes < 4)
                    return;
                length = input.GetUnsignedShort(start + 2);
                headLength = 4;
            }
            else if (length == 127)
            {
                if (input.ReadableBytes < 10)
                    return;
                length = input.GetLong(start + 2);
                headLength = 10;
            }
            if (masked)
                headLength += 4;
            if (length < 0 || length > int.MaxValue - headLength)
                throw new TooLongFrameException("WebSocket frame too long: " + length);
            if (input.ReadableBytes < headLength + length)
                return;

            var mask = new byte[4];
            if (masked)
                input.GetBytes(start + headLength - 4, mask);
            input.SkipBytes(headLength);
            var payload = new byte[length];
            input.ReadBytes(payload);
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] ^= mask[i & 3];
            }

            // Reserved bits are never checked, nor whether a control frame has FIN set and at most
            // 125 payload bytes; DotNetty's WebSocket08FrameDecoder fails the frame on each of
            // these.
            int opcode = first & 0x0F;
            bool fin = (first & 0x80) != 0;
            if (opcode >= 0x8)
            {
                output.Add(NewFrame(opcode, payload));
                return;
            }
            if (opcode != 0)
            {
                messageOpcode = opcode;
                message = new MemoryStream();
            }
            // A continuation frame with no message begun is dropped here, while DotNetty's decoder
            // fails it as a protocol violation.
            if (message == null)
                return;
            message.Write(payload, 0, payload.Length);
            if (fin)
            {
                output.Add(NewFrame(messageOpcode, message.ToArray()));
                message = null;
            }
        }

        private static WebSocketFrame NewFrame(int opcode, byte[] payload)
        {
            var content = Unpooled.WrappedBuffer(payload);
            switch (opcode)
            {
                case 0x1: return new TextWebSocketFrame(content);
                case 0x2: return new BinaryWebSocketFrame(content);
                case 0x8: return new CloseWebSocketFrame(content);
                case 0x9: return new PingWebSocketFrame(content);
                case 0xA: return new PongWebSocketFrame(content);
                default: throw new CorruptedFrameException("Unknown WebSocket opcode: " + opcode);
            }
        }
    }
}
