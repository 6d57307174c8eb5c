// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using System.Collections.Generic;
using System.Text;

namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// Gives a FullHttpRequest once its head and Content-Length bytes of body have arrived.
    /// </summary>
    public class HttpRequestDecoder : ByteToMessageDecoder
    {
        protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            int headLength = FindHeadLength(input);
            if (headLength < 0)
                return;

            var lines = input.ToString(input.ReaderIndex, headLength, Encoding.UTF8).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            var request = new FullHttpRequest(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/");
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                var name = lines[i].Substring(0, colon).Trim();
                var value = lines[i].Substring(colon + 1).Trim();
                request.Headers[name] = request.Headers.TryGetValue(name, out var earlier) ? earlier + ", " + value : value;
            }

            int.TryParse(request.GetHeader(HttpHeaderNames.ContentLength), out int bodyLength);
            if (input.ReadableBytes < headLength + bodyLength)
                return;

            input.SkipBytes(headLength);
            request.Body = new byte[bodyLength];
            input.ReadBytes(request.Body);
            output.Add(request);
        }

        /// <summary>
        /// The length of the head up to and with the blank line, or -1 while it is incomplete.
        /// </summary>
        private static int FindHeadLength(IByteBuffer input)
        {
            for (int i = input.ReaderIndex; i + 3 < input.WriterIndex; i++)
            {
                if (input.GetByte(i) == '\r' && input.GetByte(i + 1) == '\n' && input.GetByte(i + 2) == '\r' && input.GetByte(i + 3) == '\n')
                    return i + 4 - input.ReaderIndex;
            }
            return -1;
        }
    }
}
