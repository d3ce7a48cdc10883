/*
 * Represents a response whose HTTP status was not 200. It keeps the status code and a server
 * description next to the request summary that ClientNetException builds. Its message puts these
 * three parts on separate lines.
 */
using System.Net;
using System.Net.Http;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// Http 状态码异常，当发送请求失败时抛出，用于表示失败的原因。
    /// </summary>
    public class ClientHttpStatusException : ClientNetException
    {
        /// <summary>
        /// 创建 <see cref="ClientHttpStatusException"/>
        /// </summary>
        public ClientHttpStatusException(HttpRequestMessage request, bool debug) : base(request, debug)
        {
        }

        /// <summary>
        /// 服务器的状态码
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 服务器的描述
        /// </summary>
        public string Description { get; set; }

        public override string Message
        {
            get
            {
                // For example, a 404 reply with description "not found" gives "Http status
                // code:404", then the request summary, then "not found", joined by newlines.
                return string.Format("Http status code:{0}{1}{2}{3}{4}", (int)StatusCode, System.Environment.NewLine, base.Message, System.Environment.NewLine, Description);
            }
        }
    }
}
