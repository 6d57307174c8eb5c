// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using System.Text;

namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// Writes a FullHttpResponse: status line, headers, Content-Length (not on 1xx), body.
    /// </summary>
    public class HttpResponseEncoder : MessageToByteEncoder<FullHttpResponse>
    {
        protected override void Encode(IChannelHandlerContext context, FullHttpResponse message, IByteBuffer output)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(message.Status.Code).Append(' ').Append(message.Status.ReasonPhrase).Append("\r\n");
            foreach (var header in message.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            if (message.Status.Code >= 200)
                head.Append(HttpHeaderNames.ContentLength).Append(": ").Append(message.Body.Length).Append("\r\n");
            head.Append("\r\n");

            output.WriteBytes(Encoding.UTF8.GetBytes(head.ToString()));
            output.WriteBytes(message.Body);
        }
    }
}
