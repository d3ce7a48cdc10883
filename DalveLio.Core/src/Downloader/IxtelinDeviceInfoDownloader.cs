using Microsoft.Extensions.Logging;
using DalveLio.Core.Common;
using DalveLio.Core.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Asks the device service about one device and caches its image.
    /// </summary>
    public class IxtelinDeviceInfoDownloader
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private readonly string _imageCacheFolder;

        public IxtelinDeviceInfoDownloader(IHttpClientFactory httpClientFactory, ILogger logger, string imageCacheFolder)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _imageCacheFolder = imageCacheFolder;
        }

        /// <summary>
        /// Null when the service does not know the device or can't be reached. The image is
        /// cached as "vid_pid_eid_lid" with the extension of its URL.
        /// </summary>
        public async Task<IxtelinDeviceInfo?> DownloadAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint lid, bool isDeviceStaging)
        {
            // Staging and production differ only in the root; the request path is the same for
            // both.
            var root = isDeviceStaging ? Config.DeviceInfoServerRootStaging : Config.DeviceInfoServerRootProduct;

            try
            {
                using var response = await _httpClientFactory.CreateClient().GetAsync($"{root}/devices/{vid}/{pid}/{eid}/{lid}", cancellationToken);
                // A 404 means the device is unknown and returns null without a warning; other
                // failures throw and are logged below.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                response.EnsureSuccessStatusCode();
                var deviceInfo = JsonSerializer.Deserialize<IxtelinDeviceInfo>(await response.Content.ReadAsStringAsync(cancellationToken));

                if (deviceInfo != null && !string.IsNullOrEmpty(deviceInfo.ImageUrl))
                {
                    Directory.CreateDirectory(_imageCacheFolder);
                    // Example: vid 5426, pid 12, eid 0, lid 1 and an image URL ending in .png give
                    // 5426_12_0_1.png. Only LocalPath is used, so a query string never reaches the
                    // extension.
                    var imagePath = Path.Combine(_imageCacheFolder, $"{vid}_{pid}_{eid}_{lid}{Path.GetExtension(new Uri(deviceInfo.ImageUrl).LocalPath)}");
                    // If the image download throws, the catch below returns null even though the
                    // device info was read.
                    await FileDownloader.DownloadDeviceImageAsync(_httpClientFactory, _logger, deviceInfo.ImageUrl, imagePath);
                }

                return deviceInfo;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, $"Failed to get the device info of {vid}/{pid}/{eid}/{lid}.");
                return null;
            }
        }
    }
}
