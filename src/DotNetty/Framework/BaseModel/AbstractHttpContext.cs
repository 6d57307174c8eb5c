using DotNetty.Codecs.Http;
using DotNetty.Common.Utilities;
using System.Collections.Generic;
using System.Text;

namespace DotNetty.Framework.BaseModel
{
    /// <summary>
    /// An HTTP request and the reply that the workers fill in.
    /// </summary>
    public abstract class AbstractHttpContext
    {
        public string Method { get; set; }
        /// <summary>
        /// The path of the request, without the query.
        /// </summary>
        public string Path { get; set; }
        public string QueryString { get; set; }
        public string Body { get; set; }

        public Dictionary<AsciiString, string> ResponseHeader { get; } = new Dictionary<AsciiString, string>();
        public Encoding ResponseEncoding { get; set; }
        public HttpResponseStatus ResponseStatus { get; set; }
        public string ResponseBody { get; set; }

        /// <summary>
        /// The body where there is one, else the query string.
        /// </summary>
        public string GetParameterAsString()
        {
            return string.IsNullOrEmpty(Body) ? QueryString : Body;
        }
    }
}
