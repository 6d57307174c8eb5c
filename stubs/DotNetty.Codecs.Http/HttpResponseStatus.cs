// Stand-in for DotNetty's HTTP codec package (not served here), with only what this program uses.
namespace DotNetty.Codecs.Http
{
    /// <summary>
    /// The status line of a response: code and reason phrase.
    /// </summary>
    public class HttpResponseStatus
    {
        public static readonly HttpResponseStatus SwitchingProtocols = new HttpResponseStatus(101, "Switching Protocols");
        public static readonly HttpResponseStatus OK = new HttpResponseStatus(200, "OK");
        public static readonly HttpResponseStatus BadRequest = new HttpResponseStatus(400, "Bad Request");
        public static readonly HttpResponseStatus InternalServerError = new HttpResponseStatus(500, "Internal Server Error");

        public HttpResponseStatus(int code, string reasonPhrase)
        {
            Code = code;
            ReasonPhrase = reasonPhrase;
        }

        public int Code { get; }
        public string ReasonPhrase { get; }

        public override string ToString() => $"{Code} {ReasonPhrase}";
    }
}
