/*
 * Represents a reply whose "Code" field is missing or not 1. It stores the server code and
 * description, and its Message puts them before and after the inherited request summary.
 */
using System.Net.Http;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 服务器异常
    /// </summary>
    public class ServerException : ClientNetException
    {
        /// <summary>
        /// 创建 <see cref="ServerException"/>
        /// </summary>
        public ServerException(int code, string description, HttpRequestMessage request, bool debug)
            : base(request, debug)
        {
            Code = code;
            Description = description;
        }

        /// <summary>
        /// 服务器的结果码
        /// </summary>
        public int Code { get; private set; }

        /// <summary>
        /// 服务器的描述
        /// </summary>
        public string Description { get; private set; }

        public override string Message
        {
            get
            {
                // For example, code -3 with an empty description gives "Server code:-3", then the
                // request summary, then an empty last line.
                return string.Format("Server code:{0}{1}{2}{3}{4}", Code, System.Environment.NewLine, base.Message, System.Environment.NewLine, Description);
            }
        }
    }
}
