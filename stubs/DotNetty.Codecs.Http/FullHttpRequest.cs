// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Common.Utilities;
using System;
using System.Collections.Generic;

namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// A whole request as HttpRequestDecoder gives it: request line, headers and body.
    /// </summary>
    public class FullHttpRequest
    {
        public FullHttpRequest(string method, string uri)
        {
            Method = method;
            Uri = uri;
        }

        public string Method { get; }

        /// <summary>
        /// The request target as sent, query included.
        /// </summary>
        public string Uri { get; }

        /// <summary>
        /// Names match case-insensitively; repeated headers are joined with ", ".
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public byte[] Body { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The header's value, or null.
        /// </summary>
        public string GetHeader(AsciiString name)
        {
            return Headers.TryGetValue(name.ToString(), out var value) ? value : null;
        }
    }
}
