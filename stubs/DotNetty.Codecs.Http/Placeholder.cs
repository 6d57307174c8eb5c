// PLACEHOLDER, to be replaced by the codec stand-in.
using DotNetty.Buffers;
using DotNetty.Common.Utilities;
namespace DotNetty.Codecs.Http
{
    public static class HttpHeaderNames
    {
        public static readonly AsciiString ContentType = AsciiString.Cached("content-type");
        public static readonly AsciiString AccessControlAllowOrigin = AsciiString.Cached("access-control-allow-origin");
    }
    public class HttpResponseStatus { public static readonly HttpResponseStatus OK = new HttpResponseStatus(); }
}
namespace DotNetty.Codecs.Http.WebSockets
{
    public class BinaryWebSocketFrame : DefaultByteBufferHolder { public BinaryWebSocketFrame(IByteBuffer b) : base(b) { } }
}
