/*
 * HTTP context handed to cloud functions, preset to return UTF-8 JSON with status 200 and an
 * Access-Control-Allow-Origin of "*". The parameter string from the base class can be read as a
 * case-insensitive key/value collection. It can also be read as a typed model, which accepts
 * either a JSON object or a query string.
 */
using Core.Framework;
using DotNetty.Codecs.Http;
using DotNetty.Framework.BaseModel;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace DotNetty.Main.ModelOfRequest
{
    /// <summary>
    /// 云函数响应（http）实体（供应给model 调用）
    /// </summary>
    public class FunctionHttpContext : AbstractHttpContext
    {
        public FunctionHttpContext()
        {

            ResponseHeader.Add(HttpHeaderNames.ContentType, "application/json; charset=utf-8");
            ResponseHeader.Add(HttpHeaderNames.AccessControlAllowOrigin, "*");
            ResponseEncoding = Encoding.UTF8;
            ResponseStatus = HttpResponseStatus.OK;
        }

        public NameValueCollection GetParameter()
        {
            return GetQueryString(GetParameterAsString());
        }
        /// <summary>
        /// Blank input and any parse failure both give default(T).
        /// </summary>
        public T GetParameter<T>()
        {
            string parameterString = GetParameterAsString();
            if (string.IsNullOrWhiteSpace(parameterString))
            {
                return default;
            }
            else
            {
                try
                {
                    // Only text that begins with '{' and ends with '}' is treated as JSON.
                    // Anything else, e.g. "a=1&b=2", is parsed as a query string, converted to
                    // JSON through TryToJson and then deserialised.
                    if (parameterString.StartsWith("{") && parameterString.EndsWith("}"))
                    {
                        return JsonConvert.DeserializeObject<T>(parameterString);
                    }
                    return JsonConvert.DeserializeObject<T>(GetQueryString(GetParameterAsString()).TryToJson());
                }
                catch
                {
                    return default;
                }
            }
        }
        /// <summary>
        /// Splits on '&amp;' and splits each pair at its first '=', with no URL decoding; a
        /// repeated key keeps its last value. For example, "a=1&amp;b=x=y&amp;c" gives a "1", b
        /// "x=y" and c null.
        /// </summary>
        private NameValueCollection GetQueryString(string queryString)
        {
            NameValueCollection result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(queryString))
            {
                int count = queryString.Length;
                // The for loop's i++ steps past the '&' that ended the inner scan.
                for (int i = 0; i < count; i++)
                {
                    int startIndex = i;
                    int index = -1;
                    while (i < count)
                    {
                        char item = queryString[i];
                        if (item == '=')
                        {
                            if (index < 0)
                            {
                                index = i;
                            }
                        }
                        else if (item == '&')
                        {
                            break;
                        }
                        i++;
                    }
                    string key = null, value = null;
                    if (index >= 0)
                    {
                        key = queryString.Substring(startIndex, index - startIndex);
                        value = queryString.Substring(index + 1, i - index - 1);
                    }
                    else
                    {
                        key = queryString.Substring(startIndex, i - startIndex);
                    }

                    result[key] = value;
                    // A key without '=' keeps a null value unless its segment ends at a trailing
                    // final '&'. For "a=1&c&" the scan stops on the last '&', so c becomes an
                    // empty string.
                    if (index < 0 && i == count - 1 && queryString[i] == '&')
                    {
                        result[key] = string.Empty;
                    }
                }
            }

            return result;
        }
    }
}
