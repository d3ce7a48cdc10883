using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Caches a selling point icon under the name given, which already holds its file name.
    /// </summary>
    public class IxtelinAppUspDownloader : IxtelinAppImageCacheDownloader
    {
        public IxtelinAppUspDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string cacheFolder) : base(httpClientFactory, logger, cacheFolder)
        {
        }

        protected override string GetFileName(string url, string name)
        {
            return name;
        }
    }
}
