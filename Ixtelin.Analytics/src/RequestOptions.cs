/*
 * Holds the pieces of a prepared request: host and path, the encoded query string and the headers
 * to send.
 */
using System.Collections.Generic;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 已签名的请求地址、参数与标头
    /// </summary>
    public class RequestOptions
    {
        public RequestOptions(string hostAndPath, string queryString, Dictionary<string, string> headers)
        {
            HostAndPath = hostAndPath;
            QueryString = queryString;
            // A null headers argument becomes an empty dictionary, so Headers is never null.
            Headers = headers ?? new Dictionary<string, string>();
        }

        public string HostAndPath { get; private set; }

        /// <summary>
        /// url编码后的参数
        /// </summary>
        public string QueryString { get; private set; }

        public Dictionary<string, string> Headers { get; private set; }

        /// <summary>
        /// 标头的值, 没有时为 null
        /// </summary>
        public string GetHeader(string name)
        {
            // Name matching follows the comparer of the dictionary passed in; the empty one made
            // for null compares case-sensitively.
            return Headers.TryGetValue(name, out var value) ? value : null;
        }
    }
}
