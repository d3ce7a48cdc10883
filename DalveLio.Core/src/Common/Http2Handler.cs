using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// The primary handler of the HTTP clients: asks for HTTP/2 and takes a lower version where
    /// the server has no HTTP/2.
    /// </summary>
    public class Http2Handler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = HttpVersion.Version20;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
