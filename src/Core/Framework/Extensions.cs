using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog.Extensions.Logging;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Core.Framework
{
    public static class Extensions
    {
        /// <summary>
        /// JSON of any object (a NameValueCollection as an object of its keys), or an empty string where it cannot be written.
        /// </summary>
        public static string TryToJson(this object value)
        {
            try
            {
                if (value is NameValueCollection collection)
                    value = collection.AllKeys.Where(k => k != null).ToDictionary(k => k, k => collection[k]);
                return JsonConvert.SerializeObject(value);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The same text always gives the same Guid.
        /// </summary>
        public static Guid ToGuid(this string value)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        public static ILoggingBuilder AddNLogging(this ILoggingBuilder builder, LogLevel level)
        {
            return builder.SetMinimumLevel(level).AddNLog(Path.Combine(AppContext.BaseDirectory, "nlog.config"));
        }
    }
}
