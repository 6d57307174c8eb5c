// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Common.Utilities;

namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// The header names this program reads or writes.
    /// </summary>
    public static class HttpHeaderNames
    {
        public static readonly AsciiString ContentType = AsciiString.Cached("content-type");
        public static readonly AsciiString ContentLength = AsciiString.Cached("content-length");
        public static readonly AsciiString Connection = AsciiString.Cached("connection");
        public static readonly AsciiString Upgrade = AsciiString.Cached("upgrade");
        public static readonly AsciiString SecWebSocketKey = AsciiString.Cached("sec-websocket-key");
        public static readonly AsciiString SecWebSocketAccept = AsciiString.Cached("sec-websocket-accept");
        public static readonly AsciiString AccessControlAllowOrigin = AsciiString.Cached("access-control-allow-origin");
    }
}
