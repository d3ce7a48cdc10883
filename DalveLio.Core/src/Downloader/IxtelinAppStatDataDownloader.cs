using Microsoft.Extensions.Logging;
using DalveLio.Core.Common;
using DalveLio.Core.Models;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Fetches the app stat data (the apps' ratings) from the stat service.
    /// </summary>
    public class IxtelinAppStatDataDownloader
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;

        public IxtelinAppStatDataDownloader(IHttpClientFactory httpClientFactory, ILogger logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Null when the service can't be reached or answers with an error.
        /// </summary>
        public async Task<IxtelinAppStatData> DownloadAsync()
        {
            try
            {
                var json = await _httpClientFactory.CreateClient().GetStringAsync($"{Config.AppStatDataServerRoot}/stat/apps");
                return JsonSerializer.Deserialize<IxtelinAppStatData>(json);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to download the app stat data.");
                return null;
            }
        }
    }
}
