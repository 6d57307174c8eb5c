/*
 * Base class for outgoing notification payloads. GetNotifyMessageOfString fills this instance from
 * a QueryMessageRequest plus the sender channel, then serialises the whole object to camel-cased
 * JSON with dates as "yyyy-MM-dd HH:mm:ss". Serialisation uses the runtime type, so a subclass's
 * extra properties, such as Type, are emitted too.
 */
using DotNetty.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Web;

namespace DotNetty.Main.Message
{
    public abstract class BaseNotifyMessageParameter
    {
        public string Token { get; set; }
        /// <summary>
        /// reciveChannel
        /// </summary>
        public string ReceiveChannel { get; set; }
        /// <summary>
        /// 实际发送消息内容
        /// </summary>
        public string Parameter { get; set; }
        public bool IsGroup { get; set; }
        public string SendChannel { get; set; }
        /// <summary>
        /// 发送发送频道用户信息
        /// </summary>
        public string SendChannelParameter { get; set; }
        /// <summary>
        /// Computed on each read, so the serialised value is the local time at the moment of
        /// serialisation.
        /// </summary>
        public DateTime SendDateTime
        {
            get
            {
                return DateTime.Now;
            }
        }
        public virtual string GetNotifyMessageOfString<TMessage>(TMessage msg, string channel) where TMessage : AbstractMessage
        {
            // msg must be a QueryMessageRequest; with any other type the as-cast gives null, and
            // the next line throws.
            var request = msg as DotNetty.Main.ModelOfRequest.QueryMessageRequest;

            ReceiveChannel = request.ToChannel;
            Token = request.Token;
            Parameter = request.Parameter;
            SendChannel = channel;
            // Sender user info is emitted as an empty string.
            SendChannelParameter = string.Empty;
            IsGroup = request.IsGroup;
            IsoDateTimeConverter timeConverter = new IsoDateTimeConverter
            {
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
            };
            IList<JsonConverter> converters = new List<JsonConverter>
            {
                timeConverter
            };
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = converters
            };
            return JsonConvert.SerializeObject(this, settings);
        }
    }
}
