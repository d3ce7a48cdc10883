using Microsoft.Extensions.Logging;
using DalveLio.Core.Common;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Fetches the detect manager zip from its release, QA or staging server and unpacks it.
    /// </summary>
    public class IxtelinDetectManagerDownloader
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private readonly string _downloadFolder;

        public IxtelinDetectManagerDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string downloadFolder)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _downloadFolder = downloadFolder;
        }

        /// <summary>
        /// The path of the zip in the download folder, or an empty string when the download
        /// failed. QA wins over staging.
        /// </summary>
        public async Task<string> DownloadAsync(string fileName, bool isDMQa, bool isDMStaging)
        {
            var root = isDMQa ? Config.DetectManagerServerRootQa : isDMStaging ? Config.DetectManagerServerRootStaging : Config.DetectManagerServerRootProduct;
            var path = Path.Combine(_downloadFolder, fileName);
            Directory.CreateDirectory(_downloadFolder);

            return await FileDownloader.DownloadAsync(_httpClientFactory, _logger, $"{root}/detectmanager/{fileName}", path) ? path : string.Empty;
        }

        public bool ExtractToTargetPath(string zipPath, string targetPath, bool overwrite)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, targetPath, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, $"Failed to extract {zipPath} to {targetPath}.");
                return false;
            }
        }
    }
}
