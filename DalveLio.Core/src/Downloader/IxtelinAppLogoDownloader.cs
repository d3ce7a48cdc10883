using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Caches an app's logo as the app name with the extension of the URL, e.g. "foo.png".
    /// </summary>
    public class IxtelinAppLogoDownloader : IxtelinAppImageCacheDownloader
    {
        public IxtelinAppLogoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string cacheFolder) : base(httpClientFactory, logger, cacheFolder)
        {
        }

        protected override string GetFileName(string url, string name)
        {
            return name + Path.GetExtension(new Uri(url).LocalPath);
        }
    }
}
