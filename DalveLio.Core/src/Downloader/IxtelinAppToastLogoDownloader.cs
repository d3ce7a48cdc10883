using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Caches a toast logo as the given name with ".png", the name the window looks it up by
    /// (e.g. "foo_toast_uninstall.png").
    /// </summary>
    public class IxtelinAppToastLogoDownloader : IxtelinAppImageCacheDownloader
    {
        public IxtelinAppToastLogoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string cacheFolder) : base(httpClientFactory, logger, cacheFolder)
        {
        }

        protected override string GetFileName(string url, string name)
        {
            return name + ".png";
        }
    }
}
