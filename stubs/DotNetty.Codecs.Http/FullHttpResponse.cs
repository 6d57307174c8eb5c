// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Common.Utilities;
using System;
using System.Collections.Generic;

namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// A whole response for HttpResponseEncoder, which adds Content-Length itself.
    /// </summary>
    public class FullHttpResponse
    {
        public FullHttpResponse(HttpResponseStatus status)
        {
            Status = status;
        }

        public HttpResponseStatus Status { get; }
        public Dictionary<AsciiString, string> Headers { get; } = new Dictionary<AsciiString, string>();
        public byte[] Body { get; set; } = Array.Empty<byte>();
    }
}
