using Microsoft.Extensions.Logging;
using Ixtelin.Analytics;
using DalveLio.Core.Common;
using DalveLio.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Downloader
{
    /// <summary>
    /// Gets the catalogue: the discovery server names the manifest of the endpoint, and the
    /// manifest server sends it. Each manifest downloaded is kept in the data folder, and offline
    /// mode reads that copy.
    /// </summary>
    public class ManifestDownloader
    {
        private const string ManifestCacheFileName = "Manifest.json";

        private readonly InstallerConfiguration _installerConfiguration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IxtelinAppStatDataDownloader _statDataDownloader;
        private readonly string _manifestCachePath;
        private readonly ILogger _logger;
        private readonly bool _isStaging;

        /// <summary>
        /// The channel and language of the last catalogue read, which the single app and module
        /// lookups ask for again.
        /// </summary>
        private bool _isBeta;
        private string _betaTag = string.Empty;
        private string _locale = "en-US";

        /// <summary>
        /// The last manifest read and its objects. The same manifest read again gives the same
        /// objects, so what the core filled in on them (cached media paths, LocalApp) stays.
        /// </summary>
        private string _manifestJson;
        private IxtelinServerManifestData _manifestData;

        public ManifestDownloader(InstallerConfiguration installerConfiguration, IHttpClientFactory httpClientFactory, IxtelinAppStatDataDownloader statDataDownloader, string dataFolder, ILogger logger, bool isStaging)
        {
            _installerConfiguration = installerConfiguration;
            _httpClientFactory = httpClientFactory;
            _statDataDownloader = statDataDownloader;
            _manifestCachePath = Path.Combine(dataFolder, ManifestCacheFileName);
            _logger = logger;
            _isStaging = isStaging;
        }

        public async Task<List<IxtelinServerApp>> GetServerAppsAsync(IxtelinAnalytics analytics, bool isOfflineMode, string epName, string epHash, bool isStaging, bool isBeta, string betaTag, string locale, CancellationToken cancellationToken, bool isUninstall)
        {
            _isBeta = isBeta;
            _betaTag = betaTag;
            _locale = locale;

            var manifestData = await GetManifestAsync(analytics, isOfflineMode, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken, isUninstall);
            return manifestData.IxtelinServerApps;
        }

        /// <summary>
        /// Online, the apps also get their ratings from the app stat data. A failed download is
        /// reported to analytics and thrown; for an uninstall the kept copy is read instead.
        /// Without a kept copy, offline mode throws FileNotFoundException.
        /// </summary>
        public async Task<IxtelinServerManifestData> GetManifestAsync(IxtelinAnalytics analytics, bool isOfflineMode, string epName, string epHash, bool isStaging, bool isBeta, string betaTag, string locale, CancellationToken cancellationToken, bool isUninstall)
        {
            if (isOfflineMode)
            {
                return ReadCachedManifest();
            }

            try
            {
                string json = await DownloadManifestAsync(epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken);
                var manifestData = Parse(json);
                Directory.CreateDirectory(Path.GetDirectoryName(_manifestCachePath));
                File.WriteAllText(_manifestCachePath, json);

                var statData = await _statDataDownloader.DownloadAsync();
                foreach (var app in manifestData.IxtelinServerApps)
                {
                    app.AppRating = statData != null && statData.AppRatings.TryGetValue(app.AppInternalName, out var rating) ? rating : 0;
                }

                return manifestData;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to download the manifest.");
                _ = analytics?.SendDiagnosticsReportAsync(ex, DiagnosticsReportTypes.Critical);

                if (isUninstall && File.Exists(_manifestCachePath))
                {
                    return ReadCachedManifest();
                }

                throw;
            }
        }

        /// <summary>
        /// The catalogue app of that name, ignoring case; null when the catalogue lacks it.
        /// </summary>
        public async Task<IxtelinServerApp> TryGetServerAppAsync(string name, bool isOfflineMode, string epName = null, string epHash = null)
        {
            var manifestData = await GetManifestAsync(null, isOfflineMode, epName, epHash, _isStaging, _isBeta, _betaTag, _locale, default, false);
            return manifestData.IxtelinServerApps.Find(x => string.Equals(x.AppInternalName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The catalogue module of that name and version, in whichever app lists it; null when no
        /// app does.
        /// </summary>
        public async Task<IxtelinServerAppModule> TryGetServerAppModuleAsync(string moduleInternalName, Version version, bool isOfflineMode, string epName)
        {
            var manifestData = await GetManifestAsync(null, isOfflineMode, epName, null, _isStaging, _isBeta, _betaTag, _locale, default, false);
            return manifestData.IxtelinServerApps.SelectMany(x => x.Modules)
                .FirstOrDefault(x => x.ModuleInternalName == moduleInternalName && Version.TryParse(x.ModuleVersion, out var moduleVersion) && moduleVersion == version);
        }

        /// <summary>
        /// GET {discovery root}/discovery/{endpoint}?hash=... answers {"data":{"manifest_id":...}};
        /// GET {manifest root}/manifests/{manifest_id} with the channel, the language and this
        /// machine's facts as the query answers the manifest.
        /// </summary>
        private async Task<string> DownloadManifestAsync(string epName, string epHash, bool isStaging, bool isBeta, string betaTag, string locale, CancellationToken cancellationToken)
        {
            var discoveryRoot = isStaging ? Config.DiscoveryServerRootStaging : _installerConfiguration.DiscoveryServerRoot;
            var manifestRoot = isStaging ? Config.ManifestServerRootStaging : _installerConfiguration.ManifestServerRoot;
            var endpointName = string.IsNullOrEmpty(epName) ? _installerConfiguration.DiscoveryEndpointName : epName;
            var endpointHash = string.IsNullOrEmpty(epName) ? _installerConfiguration.DiscoveryEndpointHash : epHash;

            var httpClient = _httpClientFactory.CreateClient();
            string manifestId;
            using (var discovery = JsonDocument.Parse(await httpClient.GetStringAsync($"{discoveryRoot}/discovery/{Uri.EscapeDataString(endpointName)}?hash={Uri.EscapeDataString(endpointHash ?? string.Empty)}", cancellationToken)))
            {
                manifestId = discovery.RootElement.GetProperty("data").GetProperty("manifest_id").GetString();
            }

            var laptopInfo = IxtelinLaptopInfoHelper.GetDeviceInfo();
            var query = string.Join("&", new Dictionary<string, string>
            {
                ["locale"] = locale,
                ["beta"] = isBeta.ToString().ToLower(),
                ["betatag"] = betaTag,
                ["os"] = laptopInfo.OS,
                ["osver"] = laptopInfo.OSVer,
                ["arch"] = laptopInfo.Arch.ToString(),
                ["mfr"] = laptopInfo.Mfr,
                ["model"] = laptopInfo.Model,
                ["sku"] = laptopInfo.SKU,
            }.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));

            return await httpClient.GetStringAsync($"{manifestRoot}/manifests/{Uri.EscapeDataString(manifestId)}?{query}", cancellationToken);
        }

        private IxtelinServerManifestData ReadCachedManifest()
        {
            if (!File.Exists(_manifestCachePath))
            {
                throw new FileNotFoundException("No manifest has been downloaded yet.", _manifestCachePath);
            }

            return Parse(File.ReadAllText(_manifestCachePath));
        }

        private IxtelinServerManifestData Parse(string json)
        {
            if (json != _manifestJson)
            {
                _manifestData = JsonSerializer.Deserialize<IxtelinServerManifestRoot>(json)?.Data ?? new IxtelinServerManifestData();
                _manifestJson = json;
            }

            return _manifestData;
        }
    }
}
