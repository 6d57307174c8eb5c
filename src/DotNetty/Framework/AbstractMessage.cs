using Newtonsoft.Json;
using System;

namespace DotNetty.Framework
{
    /// <summary>
    /// A message a client sends on the WebSocket.
    /// </summary>
    public abstract class AbstractMessage
    {
        public string Token { get; set; }
        public string CommandText { get; set; }
        public string Parameter { get; set; }
        public string ToChannel { get; set; }
        public bool IsGroup { get; set; }
        public ChanneHandelEnum Handel { get; set; }
        public int RetryCount { get; set; }
        [JsonIgnore]
        public DateTime TaskStartDateTime { get; set; }

        /// <summary>
        /// The Parameter read as JSON; default for a blank Parameter.
        /// </summary>
        public T GetParameterModel<T>()
        {
            return string.IsNullOrWhiteSpace(Parameter) ? default : JsonConvert.DeserializeObject<T>(Parameter);
        }
    }

    public enum ChanneHandelEnum
    {
        Reply = 0,
        NoReply = 1
    }
}
