// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Buffers;
using DotNetty.Transport.Channels;

namespace DotNetty.Codecs.Http.WebSockets
{
    /// <summary>
    /// Writes each frame whole (FIN set) and unmasked, as a server does.
    /// </summary>
    public class WebSocketFrameEncoder : MessageToByteEncoder<WebSocketFrame>
    {
        protected override void Encode(IChannelHandlerContext context, WebSocketFrame message, IByteBuffer output)
        {
            var content = message.Content;
            int length = content.ReadableBytes;
            output.WriteByte(0x80 | message.Opcode);
            if (length < 126)
            {
                output.WriteByte(length);
            }
            else if (length <= 0xFFFF)
            {
                output.WriteByte(126);
                output.WriteShort(length);
            }
            else
            {
                output.WriteByte(127);
                output.WriteLong(length);
            }
            output.WriteBytes(content, content.ReaderIndex, length);
        }
    }
}
