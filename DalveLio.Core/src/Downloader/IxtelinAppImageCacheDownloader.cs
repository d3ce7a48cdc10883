using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Caches catalogue images and videos in one folder. A file is fetched again only when its
    /// size on the server differs, and a cached file still serves when the server can't be
    /// reached.
    /// </summary>
    public class IxtelinAppImageCacheDownloader
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private readonly string _cacheFolder;

        public IxtelinAppImageCacheDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string cacheFolder)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _cacheFolder = cacheFolder;
        }

        /// <summary>
        /// The local path of the file, or null when there is no URL or no file, so the window leaves
        /// that image out.
        /// </summary>
        public async Task<string> DownloadAsync(string url, string name)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            string path;
            try
            {
                path = Path.Combine(_cacheFolder, GetFileName(url, name));
                Directory.CreateDirectory(_cacheFolder);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, $"Can not cache {url}.");
                return null;
            }

            return await FileDownloader.DownloadAsync(_httpClientFactory, _logger, url, path) || File.Exists(path) ? path : null;
        }

        /// <summary>
        /// An app has several media files, so the file name of the URL follows the app name, e.g.
        /// "foo_shot1.png".
        /// </summary>
        protected virtual string GetFileName(string url, string name)
        {
            return name + "_" + Path.GetFileName(new Uri(url).LocalPath);
        }
    }
}
