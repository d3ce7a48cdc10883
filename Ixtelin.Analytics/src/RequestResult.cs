/*
 * Carries one request's outgoing message, the response to it and the response body read as text.
 */
using System.Net.Http;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 一次请求的结果
    /// </summary>
    public class RequestResult
    {
        public HttpRequestMessage RequestMessage { get; set; }

        public HttpResponseMessage ResponseMessage { get; set; }

        /// <summary>
        /// 服务器返回的文本
        /// </summary>
        public string Data { get; set; }
    }
}
