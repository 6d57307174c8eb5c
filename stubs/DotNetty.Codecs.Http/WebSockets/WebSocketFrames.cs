// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Buffers;

namespace DotNetty.Codecs.Http.WebSockets
{
    /// <summary>
    /// A whole WebSocket message or control frame; its payload is the content.
    /// </summary>
    public abstract class WebSocketFrame : DefaultByteBufferHolder
    {
        protected WebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        /// <summary>
        /// The opcode of RFC 6455, 5.2.
        /// </summary>
        public abstract int Opcode { get; }
    }

    public class TextWebSocketFrame : WebSocketFrame
    {
        public TextWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public override int Opcode => 0x1;

        public override IByteBufferHolder Replace(IByteBuffer content) => new TextWebSocketFrame(content);
    }

    public class BinaryWebSocketFrame : WebSocketFrame
    {
        public BinaryWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public override int Opcode => 0x2;

        public override IByteBufferHolder Replace(IByteBuffer content) => new BinaryWebSocketFrame(content);
    }

    /// <summary>
    /// Its payload, where there is one, is a 2-byte status code and a UTF-8 reason.
    /// </summary>
    public class CloseWebSocketFrame : WebSocketFrame
    {
        public CloseWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public override int Opcode => 0x8;

        public override IByteBufferHolder Replace(IByteBuffer content) => new CloseWebSocketFrame(content);
    }

    public class PingWebSocketFrame : WebSocketFrame
    {
        public PingWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public override int Opcode => 0x9;

        public override IByteBufferHolder Replace(IByteBuffer content) => new PingWebSocketFrame(content);
    }

    public class PongWebSocketFrame : WebSocketFrame
    {
        public PongWebSocketFrame(IByteBuffer content)
            : base(content)
        {
        }

        public override int Opcode => 0xA;

        public override IByteBufferHolder Replace(IByteBuffer content) => new PongWebSocketFrame(content);
    }
}
