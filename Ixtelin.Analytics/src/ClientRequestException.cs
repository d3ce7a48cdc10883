/*
 * Wraps a failure while sending a request or reading its response. It keeps the original exception
 * as InnerException and the request summary as its message.
 */
using System.Net.Http;

namespace Ixtelin.Analytics
{
    public class ClientRequestException : ClientNetException
    {
        public ClientRequestException(System.Exception innerEx, HttpRequestMessage request, bool debug) : base(innerEx, request, debug)
        {
        }

        /// <summary>
        /// Used when there is no inner exception to keep.
        /// </summary>
        public ClientRequestException(HttpRequestMessage request, bool debug) : base(null, request, debug)
        {
        }
    }
}
