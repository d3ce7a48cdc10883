/*
 * Acts as the single entry point for listing, caching, installing, repairing, uninstalling and
 * launching apps described by a downloaded manifest. The constructor builds an HTTP client
 * container and resolves the endpoint configuration. It then creates the manifest downloader,
 * several media cache downloaders, the installed-app registry and the app installer, and the other
 * members route calls to these. Listing server apps fetches the manifest, stores each downloaded
 * media file's local path back onto the app metadata, and fills the static name maps. It also
 * links each server entry to its installed local app, except across the beta and non-beta groups.
 * Install and uninstall calls look up the manifest entry first and then hand off to AppInstaller,
 * and a restored network connection triggers a retry of failed downloads.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixtelin.Analytics;
using DalveLio.Core.Common;
using DalveLio.Core.Downloader;
using DalveLio.Core.Events;
using DalveLio.Core.Install;
using DalveLio.Core.Models;
using DalveLio.Core.Security;
using DalveLio.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using static Microsoft.Extensions.Logging.LoggerExtensions;

namespace DalveLio.Core
{
    /// <summary>
    /// Most work is delegated to the objects built in the constructor; the only state this class
    /// keeps itself is the cached Chroma public name and the static service provider.
    /// </summary>
    public class DalveLioCore : IDalveLioCore
    {
        private readonly ILogger _logger;
        private readonly ManifestDownloader _manifestDownloader;
        private readonly InstalledRegistry _installedRegistry;
        private readonly AppInstaller _appInstaller;

        /// <summary>
        /// Declared nullable, but the constructor assigns every one of these downloaders, so the
        /// methods below use them without null checks.
        /// </summary>
        private readonly IxtelinAppLogoDownloader? ixtelinAppLogoDownloader;
        private readonly IxtelinAppToastLogoDownloader? ixtelinAppToastLogoDownloader;
        private readonly IxtelinAppImageCacheDownloader? ixtelinAppMarketImageDownloader;
        private readonly IxtelinAppImageCacheDownloader? ixtelinAppPromotionDownloader;
        private readonly IxtelinAppUspDownloader? ixtelinAppUspDownloader;
        private readonly IxtelinAppStatDataDownloader? statDataDownloader;
        private readonly IxtelinDetectManagerDownloader? detectManagerDownloader;
        private readonly IxtelinDeviceInfoDownloader? ixtelinDeviceInfoDownloader;
        /// <summary>
        /// Stays empty until GetServerAppsAsync finds a Chroma or ChromaBeta entry in the manifest;
        /// it is not reset if a later listing has neither.
        /// </summary>
        private string chromaAppPublicName = string.Empty;

        /// <summary>
        /// Static, so each new instance replaces the provider set by the previous one.
        /// </summary>
        public static IServiceProvider? Services { get; private set; }

        /// <summary>
        /// The order of construction matters: services come first because every downloader needs
        /// the HTTP client factory, and the stat downloader is built before the manifest
        /// downloader, which takes it as an argument. The registry is built before the installer,
        /// which takes it too. GetInstallConfig runs after _logger is set because its error path
        /// logs.
        /// </summary>
        public DalveLioCore(string epName, string epHash, bool isStaging, string dataFolder, string downloadFolder, string appIconCacheFolder, string deviceImageCacheFolder, string marketingMediaCacheFolder, string uspCacheFolder, string appPromotionCacheFolder, ILogger logger)
        {
            _logger = logger;

            Services = ConfigureServices();
            if (Services is null) throw new ArgumentNullException(nameof(Services));


            #region ep and manifest
            var installerConfiguration = GetInstallConfig(isStaging, epName, epHash);
            // Without a registered factory no downloader can be built, so construction stops here
            // with an ApplicationException.
            var httpClientFactory = Services.GetService<IHttpClientFactory>() ?? throw new ApplicationException("Failed to get IHttpClientFactory service");

            statDataDownloader = new IxtelinAppStatDataDownloader(httpClientFactory, logger);
            _manifestDownloader = new ManifestDownloader(installerConfiguration, httpClientFactory, statDataDownloader, dataFolder, logger, isStaging);
            #endregion

            #region icon/media/promotion cache folder
            //We do download flushing in Ixtelin Stub/LWI UI side, not here.
            ixtelinAppLogoDownloader = new IxtelinAppLogoDownloader(httpClientFactory, logger, appIconCacheFolder);
            ixtelinAppToastLogoDownloader = new IxtelinAppToastLogoDownloader(httpClientFactory, logger, appIconCacheFolder);
            ixtelinAppMarketImageDownloader = new IxtelinAppImageCacheDownloader(httpClientFactory, logger, marketingMediaCacheFolder);
            ixtelinAppPromotionDownloader = new IxtelinAppImageCacheDownloader(httpClientFactory, logger, appPromotionCacheFolder);
            ixtelinAppUspDownloader = new IxtelinAppUspDownloader(httpClientFactory, logger, uspCacheFolder);
            detectManagerDownloader = new IxtelinDetectManagerDownloader(httpClientFactory, logger, downloadFolder);
            ixtelinDeviceInfoDownloader = new IxtelinDeviceInfoDownloader(httpClientFactory, logger, deviceImageCacheFolder);


            #endregion

            _installedRegistry = new InstalledRegistry(dataFolder, _logger);
            _appInstaller = new AppInstaller(_installedRegistry, _manifestDownloader, httpClientFactory, downloadFolder, logger);

            // The network handler is attached last, once _appInstaller exists, because the handler
            // resumes downloads through it.
            NetworkHelper.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Registers the HTTP client factory so that every client it creates carries a "UserAgent"
        /// header holding the version string and sends its requests through an Http2Handler as the
        /// primary handler.
        /// </summary>
        private IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();
            services.AddHttpClient().ConfigureHttpClientDefaults(options =>
            {
                // Configure client headers
                options.ConfigureHttpClient(configureClient =>
                {
                    configureClient.DefaultRequestHeaders.Add("UserAgent", EnvironmentVar.GetLwiVersionString());
                });

                // Configure primary HTTP handler
                options.ConfigurePrimaryHttpMessageHandler(serviceProvider =>
                {
                    return new Http2Handler();
                });
            });
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Pass-through to the installer; changing it affects only installs the installer starts
        /// after the change.
        /// </summary>
        public string InstallFolder
        {
            get => _appInstaller.InstallFolder;
            set => _appInstaller.InstallFolder = value;
        }

        /// <summary>
        /// Each event here has custom add and remove accessors that attach the handler straight to
        /// the registry or installer event, so what the handler receives as sender comes from those
        /// objects, not from this class.
        /// </summary>
        public event EventHandler<InstalledAppAddedArgs> InstalledAppAdded
        {
            add => _installedRegistry.InstalledAppAdded += value;
            remove => _installedRegistry.InstalledAppAdded -= value;
        }

        public event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved
        {
            add => _installedRegistry.InstalledAppRemoved += value;
            remove => _installedRegistry.InstalledAppRemoved -= value;
        }

        public event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated
        {
            add => _installedRegistry.InstalledAppUpdated += value;
            remove => _installedRegistry.InstalledAppUpdated -= value;
        }

        /// <summary>
        /// These events come from the installer, which reports in-progress installs, while the
        /// three above come from the registry of finished installs.
        /// </summary>
        public event EventHandler<InstallingAppAddedArgs> InstallingAppAdded
        {
            add => _appInstaller.InstallingAppAdded += value;
            remove => _appInstaller.InstallingAppAdded -= value;
        }

        public event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved
        {
            add => _appInstaller.InstallingAppRemoved += value;
            remove => _appInstaller.InstallingAppRemoved -= value;
        }

        public event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged
        {
            add => _appInstaller.AppInstallStatusChanged += value;
            remove => _appInstaller.AppInstallStatusChanged -= value;
        }

        public event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged
        {
            add => _appInstaller.AppInstallProgressChanged += value;
            remove => _appInstaller.AppInstallProgressChanged -= value;
        }

        public event EventHandler<AppInstalledArgs> AppInstalled
        {
            add => _appInstaller.AppInstalled += value;
            remove => _appInstaller.AppInstalled -= value;
        }

        public event EventHandler<AppUninstalledArgs> AppUninstalled
        {
            add => _appInstaller.AppUninstalled += value;
            remove => _appInstaller.AppUninstalled -= value;
        }

        /// <summary>
        /// Raised only by Launch, after the process start call returns.
        /// </summary>
        public event EventHandler<AppLaunchedArgs> AppLaunched;

        /// <summary>
        /// Returns the manifest's app list after enriching it in place: media URLs are replaced by
        /// local cache paths, names go into the static maps, and each entry's LocalApp is linked to
        /// its installed counterpart. Callers get the same objects the manifest downloader
        /// returned, now mutated.
        /// </summary>
        public async Task<List<IxtelinServerApp>> GetServerAppsAsync(IxtelinAnalytics analytics,
            bool isOfflineMode = false,
            string epName = null, string epHash = null,
            bool isStaging = false,
            bool isBeta = false, string betaTag = "",
            string locale = "en-US",
            CancellationToken cancellationToken = default,
            bool isUninstall = false)
        {
            // Every argument is forwarded unchanged; this call decides whether the list comes from
            // the server or from an offline copy.
            var apps = await _manifestDownloader.GetServerAppsAsync(analytics, isOfflineMode, epName, epHash, isStaging, isBeta, betaTag, locale, cancellationToken, isUninstall: isUninstall);

            // cache these media files
            foreach (var app in apps)
            {
                // Apps without metadata skip all media caching but still take part in the name
                // mapping check and the installed-app linking below.
                if (app.Metadata != null)
                {
                    // Each Task.Run is awaited before the next starts, so downloads run one after
                    // another, app by app, and the whole loop finishes before any mapping is done.
                    await Task.Run(async () =>
                        {
                            app.Metadata.AppLogoLocalPath = await ixtelinAppLogoDownloader.DownloadAsync(app.Metadata.AppIconUrl, app.AppInternalName);
                        });
                    if (app.Metadata.AppMedia != null)
                    {
                        foreach (var appMedia in app.Metadata.AppMedia)
                        {
                            await Task.Run(async () =>
                            {
                                appMedia.AppMediaLocalPath = await ixtelinAppMarketImageDownloader.DownloadAsync(appMedia.MediaUrl, app.AppInternalName);
                            });
                        }
                    }

                    // The promotion block runs only when a card logo URL exists; the popup and
                    // background URLs are downloaded in the same task without their own null
                    // checks.
                    if (app.Metadata.AppPromotionMaterial != null && app.Metadata.AppPromotionMaterial.PromotionCardLogoImageUrl != null)
                    {
                        await Task.Run(async () =>
                        {
                            app.Metadata.AppPromotionMaterial.PromotionCardLogoLocalPath = await ixtelinAppPromotionDownloader.DownloadAsync(app.Metadata.AppPromotionMaterial.PromotionCardLogoImageUrl, app.AppInternalName);
                            app.Metadata.AppPromotionMaterial.PromotionPopupImageLocalPath = await ixtelinAppPromotionDownloader.DownloadAsync(app.Metadata.AppPromotionMaterial.PromotionPopupImageUrl, app.AppInternalName);
                            app.Metadata.AppPromotionMaterial.PromotionCardBgLocalPath = await ixtelinAppPromotionDownloader.DownloadAsync(app.Metadata.AppPromotionMaterial.PromotionCardBgUrl, app.AppInternalName);
                        });
                    }

					// Both toast icon URLs must be non-empty. They are cached in the same folder
					// as the main logo, and the "_toast_default" and "_toast_uninstall" suffixes
					// keep their save names distinct from the plain internal name used for that
					// logo.
					if (app.Metadata.AppToastIcon != null && !string.IsNullOrEmpty(app.Metadata.AppToastIcon.DefaultIconUrl) && !string.IsNullOrEmpty(app.Metadata.AppToastIcon.UninstalledIconUrl))
					{
						await Task.Run(async () =>
						{
							app.Metadata.AppToastIcon.DefaultIconLocalPath = await ixtelinAppToastLogoDownloader.DownloadAsync(app.Metadata.AppToastIcon.DefaultIconUrl, app.AppInternalName + "_toast_default");
							app.Metadata.AppToastIcon.UninstalledIconLocalPath = await ixtelinAppToastLogoDownloader.DownloadAsync(app.Metadata.AppToastIcon.UninstalledIconUrl, app.AppInternalName + "_toast_uninstall");
						});
					}

					if (app.Metadata.AppUSP != null && app.Metadata.AppUSP.Count > 0)
					{
						await Task.Run(async () =>
						{
							foreach (var usp in app.Metadata.AppUSP)
							{
								if (Uri.TryCreate(usp.USPIconLink, UriKind.Absolute, out Uri uri) && uri.Segments.Length != 0)
								{
									string fileName = Path.GetFileName(uri.LocalPath);
									string saveName = app.AppInternalName + "_" + fileName;
									usp.USPIconLinkCache = await ixtelinAppUspDownloader.DownloadAsync(usp.USPIconLink, saveName);
								}
							}
						});
					}
				}
            }


            //update mapping
            foreach (var serverApp in apps)
            {
                // Both maps keep the first value seen for a key, so a name already mapped by an
                // earlier app or an earlier call is never overwritten.
                if (serverApp.Metadata != null && serverApp.Metadata.AppPublicName != null)
                {
                    if (!IxtelinAppNamesMapping.InternalToPublicMapping.ContainsKey(serverApp.AppInternalName))
                    {
                        IxtelinAppNamesMapping.InternalToPublicMapping.TryAdd(serverApp.AppInternalName, serverApp.Metadata.AppPublicName);
                    }

                    if (!IxtelinAppNamesMapping.PublicToInternalMapping.ContainsKey(serverApp.Metadata.AppPublicName))
                    {
                        IxtelinAppNamesMapping.PublicToInternalMapping.TryAdd(serverApp.Metadata.AppPublicName, serverApp.AppInternalName);
                    }
                }
            }

            //cross cehck installed apps
            var installedApps = _installedRegistry.GetApps();
            foreach (var serverApp in apps)
            {
                serverApp.LocalApp = installedApps.Find(x => x.InternalName == serverApp.AppInternalName);
                if (serverApp.LocalApp != null)
                {
                    // An installed beta app must not be shown as the installed copy of the
                    // non-beta entry, and the reverse, so the link is dropped and the server entry
                    // appears not installed.
                    if (IsSynapse4OrChromaCrossInstall(serverApp, serverApp.LocalApp))
                    {
                        // skip these cross install
                        serverApp.LocalApp = null;
                    }
                }
            }

            // Matched without regard to case. ChromaBeta is checked second, so when both entries
            // exist, its public name is the one kept.
            var foundChromaApp = apps.FirstOrDefault(p => p.AppInternalName.ToLower() == IxtelinAppNamesConst.Chroma.ToLower());
            if (foundChromaApp?.Metadata != null)
            {
                chromaAppPublicName = foundChromaApp.Metadata.AppPublicName;
            }
            var foundChromaBetaApp = apps.FirstOrDefault(p => p.AppInternalName.ToLower() == IxtelinAppNamesConst.ChromaBeta.ToLower());
            if (foundChromaBetaApp?.Metadata != null)
            {
                chromaAppPublicName = foundChromaBetaApp.Metadata.AppPublicName;
            }


            return apps;
        }

        /// <summary>
        /// Builds a map from display sequence to promotion material for the apps that the promoter
        /// app lists. The manifest is requested for the non-staging, en-US case without analytics.
        /// The display sequences must be distinct, because Dictionary.Add throws on a repeated key.
        /// </summary>
        public async Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromotionAppsAsync(
            string promoterAppInternalName,
            bool isOfflineMode = false,
            bool isUninstall = false,
            bool isBeta = false, string betaTag = "")
        {
            var returnList = new Dictionary<int, IxtelinServerAppPromotionMaterial>();

            //get manifest
            var manifestData = await _manifestDownloader.GetManifestAsync(analytics: null, isOfflineMode: isOfflineMode,
                epName: null, epHash: null,
                isStaging: false,
                isBeta: isBeta, betaTag: betaTag,
                locale: "en-US",
                cancellationToken: default,
                isUninstall: isUninstall);
            // An empty dictionary is returned in three cases: the manifest has no app list, the
            // promoter is not in it, or the promoter lists no promotion apps.
            if (manifestData.IxtelinServerApps == null)
            {
                return returnList;
            }

            // The promoter's name is compared without regard to case against each app's internal
            // name.
            var promoterapp = manifestData.IxtelinServerApps.FirstOrDefault(p => p.AppInternalName.ToLower() == promoterAppInternalName.ToLower());
            if (promoterapp == null)
            {
                return returnList;
            }

            var promotionApList = promoterapp?.Metadata?.AppPromotionMaterial?.PromotionAppList;
            if (promotionApList == null)
            {
                return returnList;
            }

            foreach (var promotionAp in promotionApList)
            {
                // The promotion dictionary is looked up with a lower-case key. A listed app
                // without an entry there is skipped silently.
                if (manifestData.IxtelinServerAppsPromotionDict.ContainsKey(promotionAp.AppInternalName.ToLower()))
                {
                    var found = manifestData.IxtelinServerAppsPromotionDict[promotionAp.AppInternalName.ToLower()];
                    // This sets the lower-case name on the object held in the manifest data's own
                    // dictionary, not on a copy made for this result.
                    found.AppInternalName = promotionAp.AppInternalName.ToLower();
                    returnList.Add(promotionAp.PromotionDisplaySequence, found);
                }
            }

            return returnList;
        }

        public List<IxtelinLocalApp> GetInstalledApps()
        {
            // Newest install first, by LastInstalledTimeStamp.
            return _installedRegistry.GetApps().OrderByDescending(p => p.LastInstalledTimeStamp).ToList();
        }

        public List<IxtelinLocalApp> GetInstallingApps()
        {
            return _appInstaller.GetInstallingApps();
        }

        public List<IxtelinLocalApp> GetWaitingApps()
        {
            return _appInstaller.GetWaitingApps();
        }

        /// <summary>
        /// Rebuilds the installed registry from the manifest plus on-disk checks, so apps installed
        /// outside this code can be picked up. It uses the manifest downloader's list directly, so
        /// no media caching or name mapping happens here.
        /// </summary>
        public async Task<List<IxtelinLocalApp>> ScanAsync(bool isOfflineMode = false,
            string culture = "en-US",
            CancellationToken cancellationToken = default)
        {
            var localApps = new List<IxtelinLocalApp>();

            var serverApps = await _manifestDownloader.GetServerAppsAsync(analytics: null,
                isOfflineMode: isOfflineMode,
                epName: null, epHash: null,
                isStaging: false,
                isBeta: false,
                betaTag: "",
                locale: culture,
                cancellationToken: cancellationToken,
                isUninstall: isOfflineMode);

            foreach (var serverApp in serverApps)
            {
                // A server app not yet linked to an installed copy gets a fresh local app built
                // from its manifest entry, so every manifest app is checked on disk.
                var localApp = serverApp.LocalApp ?? serverApp.CreateLocalApp();
                if (localApp != null)
                {
                    // The status is set before the scan, so every app that passes the scan is
                    // stored as ready to launch.
                    localApp.InstallStatus = InstallStatus.ReadyToLaunch; // This may be useful later.
                    // The same cross-install rule as in GetServerAppsAsync applies: a beta local
                    // app never stands in for a non-beta server entry, and the reverse.
                    if (IsSynapse4OrChromaCrossInstall(serverApp, localApp))
                    {
                        // skip these cross install
                        serverApp.LocalApp = null;
                        continue;
                    }

                    if (AppScanner.ScanApp(localApp))
                    {
                        // Iterating a copy made with ToArray lets modules be removed from the live
                        // list inside the loop without breaking the enumeration.
                        foreach (var module in localApp.Modules.ToArray())
                        {
                            // Remove invalid modules
                            if (!AppScanner.ScanAppModule(module))
                                localApp.Modules.Remove(module);
                        }
                        localApps.Add(localApp);
                    }
                }
            }

            // When nothing is found, the registry is left untouched rather than emptied.
            if (localApps.Count > 0)
            {
                _installedRegistry.AddOrUpdateApps(localApps);
            }

            return localApps;
        }

        /// <summary>
        /// Returns true only when one side is Anne or Chroma and the other side is AnneBeta or
        /// ChromaBeta. For example, a Chroma server entry with an AnneBeta local app gives true,
        /// while Anne with Chroma gives false. Either argument being null gives false.
        /// </summary>
        public bool IsSynapse4OrChromaCrossInstall(IxtelinServerApp serverApp, IxtelinLocalApp localApp)
        {
            if (serverApp == null || localApp == null)
            {
                return false;
            }

            var isServerAppSynapse4OrChroma = IsServerAppSynapse4OrChroma(serverApp);
            var isServerAppSynapse4OrChromaBeta = IsServerAppSynapse4OrChromaBeta(serverApp);

            var isLocalAppSynapse4OrChroma = IsLocalAppSynapse4OrChroma(localApp);
            var isLocalAppSynapse4OrChromaBeta = IsLocalAppSynapse4OrChromaBeta(localApp);

            // If it's cross over install, prefer to install Synapse 4 than Chroma
            if (isServerAppSynapse4OrChroma && isLocalAppSynapse4OrChromaBeta || isServerAppSynapse4OrChromaBeta && isLocalAppSynapse4OrChroma)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// All four helpers compare lower-cased names, so matching ignores case. They assume the
        /// internal name is not null, because ToLower on a null name throws.
        /// </summary>
        private bool IsServerAppSynapse4OrChroma(IxtelinServerApp serverApp)
        {
            var isServerAppSynapse = serverApp.AppInternalName.ToLower() == IxtelinAppNamesConst.Anne.ToLower();
            var isServerAppChroma = serverApp.AppInternalName.ToLower() == IxtelinAppNamesConst.Chroma.ToLower();
            return isServerAppSynapse || isServerAppChroma;
        }

        private bool IsServerAppSynapse4OrChromaBeta(IxtelinServerApp serverApp)
        {
            var isServerAppSynapse = serverApp.AppInternalName.ToLower() == IxtelinAppNamesConst.AnneBeta.ToLower();
            var isServerAppChroma = serverApp.AppInternalName.ToLower() == IxtelinAppNamesConst.ChromaBeta.ToLower();
            return isServerAppSynapse || isServerAppChroma;
        }

        private bool IsLocalAppSynapse4OrChromaBeta(IxtelinLocalApp localApp)
        {
            var isLocalAppSynapse = localApp.InternalName.ToLower() == IxtelinAppNamesConst.AnneBeta.ToLower();
            var isLocalAppChroma = localApp.InternalName.ToLower() == IxtelinAppNamesConst.ChromaBeta.ToLower();
            return isLocalAppSynapse || isLocalAppChroma;
        }

        private bool IsLocalAppSynapse4OrChroma(IxtelinLocalApp localApp)
        {
            var isLocalAppSynapse = localApp.InternalName.ToLower() == IxtelinAppNamesConst.Anne.ToLower();
            var isLocalAppChroma = localApp.InternalName.ToLower() == IxtelinAppNamesConst.Chroma.ToLower();
            return isLocalAppSynapse || isLocalAppChroma;
        }

        /// <summary>
        /// Install app with newer version
        /// </summary>
        public async Task InstallAsync(string name,
            bool isOfflineMode = false,
            string epName = null, string epHash = null,
            bool isSilent = false)
        {
            // The shared install path with no override type.
            await InstallAsync(name, InstallOverrideTypes.None, isOfflineMode, epName, epHash, isSilent);
        }

        /// <summary>
        /// To be used by repair/update
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isOfflineMode"></param>
        public async Task ForceInstallAsync(string name,
            bool isOfflineMode = false,
            string epName = null, string epHash = null,
            bool isSilent = false)
        {
            // Same path as InstallAsync, with the Force override type.
            await InstallAsync(name, InstallOverrideTypes.Force, isOfflineMode, epName, epHash, isSilent);
        }

        public Task UpdateAsync(string name)
        {
            // Primary-module override; it always uses the online manifest and the default
            // endpoint, and installs without the silent flag.
            return InstallAsync(name, InstallOverrideTypes.PrimaryModule);
        }

        /// <summary>
        /// To be used by repair/update
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isOfflineMode"></param>
        /// <returns></returns>
        public Task RepairAsync(string name, bool isOfflineMode = false)
        {
            // All override type, with no endpoint arguments and no silent flag.
            return InstallAsync(name, InstallOverrideTypes.All, isOfflineMode);
        }

        /// <summary>
        /// Checks the manifest before handing off, so a missing entry or a missing primary module
        /// throws ApplicationException before the installer is touched. The installer is told
        /// whether the registry already holds the app.
        /// </summary>
        public async Task InstallAsync(string name, InstallOverrideTypes overrideType,
            bool isOfflineMode = false,
            string epName = null, string epHash = null,
            bool isSilent = false)
        {
            // After ConfigureAwait(false) the rest of the method may continue on a thread-pool
            // thread instead of the caller's context.
            var serverApp = await _manifestDownloader.TryGetServerAppAsync(name, isOfflineMode, epName, epHash).ConfigureAwait(false);
            if (serverApp == null)
                throw new ApplicationException($"The manifest for the app '{name}' was not found.");

            if (serverApp.GetPrimaryModule() == null)
                throw new ApplicationException($"The manifest for the app '{name}' does not have a primary module.");

            var installedApp = _installedRegistry.GetApp(name);
            bool isInstalled = installedApp != null;

            await _appInstaller.Install(serverApp, isInstalled, overrideType, isSilent);
        }

        /// <summary>
        /// For internal use (for install when you want to install A. in stub you will only get the request to install A)
        /// </summary>
        /// <param name="namesTobeUninstalled">A</param>
        /// <param name="nameToBeInstalled">B</param>
        /// <returns></returns>
        public async Task InstallWithUninstallAsync(Queue<string> namesTobeUninstalled, string nameToBeInstalled, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false)
        {
            if (namesTobeUninstalled != null && namesTobeUninstalled.Count > 0)
            {
                foreach (var nameTobeUninstalled in namesTobeUninstalled)
                {
                    var installedApp = _installedRegistry.GetApp(nameTobeUninstalled);
                    if (installedApp == null)
                    {
                        throw new ApplicationException($"The app {nameTobeUninstalled} is not installed.");
                    }

                    var serverAppForUninstall = default(IxtelinServerApp);
                    try
                    {
                        // Passes true as the second argument, which is the offline flag in the
                        // other calls. A failed lookup is only logged, so Uninstall may receive a
                        // null server app.
                        serverAppForUninstall = await _manifestDownloader.TryGetServerAppAsync(nameTobeUninstalled, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, $"The manifest for the app '{nameTobeUninstalled}' was not found.");
                        // continue to uninstall even the server manifest is not found/ch anged
                    }
                    await _appInstaller.Uninstall(serverAppForUninstall, installedApp, isSilent: isSilent);
                    serverAppForUninstall = null;
                }
            }

            // The install target is looked up with the caller's offline and endpoint settings,
            // unlike the uninstall lookups above.
            var serverAppForInstall = await _manifestDownloader.TryGetServerAppAsync(nameToBeInstalled, isOfflineMode, epName, epHash).ConfigureAwait(false);
            if (serverAppForInstall == null)
            {
                throw new ApplicationException($"The manifest for the app '{nameToBeInstalled}' was not found.");
            }

            if (serverAppForInstall.GetPrimaryModule() == null)
            {
                throw new ApplicationException($"The manifest for the app '{nameToBeInstalled}' does not have a primary module.");
            }

            // Installed state is read after the uninstalls, so a target that was also in the queue
            // counts as not installed here.
            var isInstalled = _installedRegistry.GetApp(nameToBeInstalled) != null;
            await _appInstaller.Install(serverAppForInstall, isInstalled, overrideType: InstallOverrideTypes.None, isSilent: isSilent);
        }

        /// <summary>
        /// The app must be in the registry, otherwise ApplicationException. The manifest lookup
        /// uses the offline flag, and its failure is only logged, so the uninstall still runs with
        /// a null server app.
        /// </summary>
        public async Task Uninstall(string name, bool isSilent = false)
        {
            var installedApp = _installedRegistry.GetApp(name);
            if (installedApp == null)
            {
                throw new ApplicationException($"The app {name} is not installed.");
            }

            var serverApp = default(IxtelinServerApp);
            try
            {
                serverApp = await _manifestDownloader.TryGetServerAppAsync(name, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, $"The manifest for the app '{name}' was not found.");
                // continue to uninstall even the server manifest is not found/changed
            }
            await _appInstaller.Uninstall(serverApp, installedApp, isSilent: isSilent);
        }

        /// <summary>
        /// Pause, Resume and Cancel are direct pass-throughs to the installer, keyed by name.
        /// </summary>
        public void Pause(string name)
        {
            _appInstaller.Pause(name);
        }

        public void Resume(string name)
        {
            _appInstaller.Resume(name);
        }

        public void Cancel(string name)
        {
            _appInstaller.Cancel(name);
        }

        /// <summary>
        /// Throws ApplicationException when the app is not registered or has no primary module.
        /// </summary>
        public void Launch(string name)
        {
            var localApp = _installedRegistry.GetApp(name);
            if (localApp == null)
            {
                throw new ApplicationException($"The app {name} is not installed.");
            }

            var localAppModule = localApp.PrimaryModule;
            if (localAppModule == null)
            {
                throw new ApplicationException($"Can not find the primary module for the app {name}.");
            }

            // Only the "%PROGRAM_FILES_64%" placeholder is substituted, with the expanded value of
            // %ProgramW6432%. When that variable is undefined, ExpandEnvironmentVariables returns
            // the text unchanged, so the placeholder becomes the literal "%ProgramW6432%".
            string launcherPath = localAppModule.LauncherPath.Replace("%PROGRAM_FILES_64%", Environment.ExpandEnvironmentVariables("%ProgramW6432%"));
            _logger?.LogDebug("Launching: " + launcherPath + " " + localAppModule.LaunchArgs);

            // The process is started through AppLaunchHelper rather than directly, and the logger
            // is passed along to it.
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(launcherPath, localAppModule.LaunchArgs, _logger);
            AppLaunched?.Invoke(this, new AppLaunchedArgs(localApp));
        }

        public void Reboot()
        {
            RebootHelper.Reboot();
        }

        /// <summary>
        /// Uses the same downloader instance that was given to the manifest downloader in the
        /// constructor.
        /// </summary>
        public async Task<IxtelinAppStatData> GetStatData()
        {
            return await statDataDownloader.DownloadAsync();
        }

        public bool IsSynapse3Installed()
        {
            return _appInstaller.CheckIfSynapse3Installed();
        }

        public bool IsSynapse4BetaInstalled()
        {
            return _appInstaller.CheckIfSynapse4BetaInstalled();
        }

        /// <summary>
        /// Returns an empty string until GetServerAppsAsync has seen a Chroma or ChromaBeta entry
        /// with metadata.
        /// </summary>
        public string GetChromaAppPublicName()
        {
            return chromaAppPublicName;
        }

        /// <summary>
        /// Returns true only when both steps succeed: the download yields a non-empty path, and
        /// extraction into Config.LwiRunningAppPath, with the third argument set to true, reports
        /// success.
        /// </summary>
        public async Task<bool> GetLatestDetectManagerAsync(bool isDMQa = false, bool isDMStaging = false)
        {
            string detectManagerFileName = Config.DetectManagerFileName;
            string detectManagerPath = await detectManagerDownloader.DownloadAsync(detectManagerFileName, isDMQa, isDMStaging);
            if (string.IsNullOrEmpty(detectManagerPath))
                return false;
            bool extractSuccess = detectManagerDownloader.ExtractToTargetPath(detectManagerPath, Config.LwiRunningAppPath, true);
            if (!extractSuccess)
                return false;
            return true;
        }

        public async Task<IxtelinDeviceInfo?> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint lid, bool isDeviceStaging = false)
        {
            // The device IDs and staging flag are passed through unchanged; the result may be
            // null.
            return await ixtelinDeviceInfoDownloader.DownloadAsync(cancellationToken, vid, pid, eid, lid, isDeviceStaging);
        }

        /// <summary>
        /// An endpoint config file, if one is present, is read first and, when it parses, is the
        /// configuration used. The first file name is preferred over the second. The XML is read
        /// with DTDs prohibited and no resolver, and a read or parse error is only logged.
        /// </summary>
        public InstallerConfiguration GetInstallConfig(bool isStaging, string epEndpoint, string epHash)
        {
            var installerConfiguration = new InstallerConfiguration();
            // A configuration read from a file is returned as is, and isStaging, epEndpoint and
            // epHash are ignored in that case.
            if (File.Exists(Config.EndpointConfigFile) || File.Exists(Config.EndpointConfigFile2))
            {
                try
                {
                    string xmlString = string.Empty;
                    if (File.Exists(Config.EndpointConfigFile))
                    {
                        xmlString = File.ReadAllText(Config.EndpointConfigFile);
                    }
                    else if (File.Exists(Config.EndpointConfigFile2))
                    {
                        xmlString = File.ReadAllText(Config.EndpointConfigFile2);
                    }

                    XmlSerializer serializer = new XmlSerializer(typeof(InstallerConfiguration));
                    using StringReader reader = new StringReader(xmlString);
                    using XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                    // If reading or parsing fails, the catch logs the error and execution falls
                    // through to the built-in defaults below.
                    installerConfiguration = (InstallerConfiguration)serializer.Deserialize(xmlReader);
                    return installerConfiguration;
                }
                catch (Exception e)
                {
                    _logger.LogError(e.ToString());
                }
            }

            // Four outcomes. With no endpoint name, the name is "prod" and the hash is empty. With
            // a name, both name and hash are taken from the arguments. isStaging picks the staging
            // server roots over the production ones; for example, staging with endpoint "x" gives
            // the staging roots, name "x" and the given hash.
            if (string.IsNullOrEmpty(epEndpoint))
            {
                if (!isStaging)
                {
                    installerConfiguration = new InstallerConfiguration()
                    {
                        DiscoveryServerRoot = Config.EndpointDiscoveryServerRootProduct, // prod
                        ManifestServerRoot = Config.ManifestServerRootProduct, // prod
                        DiscoveryEndpointName = "prod",
                        DiscoveryEndpointHash = string.Empty
                    };
                }
                else
                {
                    installerConfiguration = new InstallerConfiguration()
                    {
                        DiscoveryServerRoot = Config.DiscoveryServerRootStaging, // staging
                        ManifestServerRoot = Config.ManifestServerRootStaging, // staging
                        DiscoveryEndpointName = "prod",
                        DiscoveryEndpointHash = string.Empty
                    };
                }
            }
            else
            {
                if (!isStaging)
                {
                    installerConfiguration = new InstallerConfiguration()
                    {
                        DiscoveryServerRoot = Config.EndpointDiscoveryServerRootProduct, // prod
                        ManifestServerRoot = Config.ManifestServerRootProduct, // prod
                        DiscoveryEndpointName = epEndpoint, 
                        DiscoveryEndpointHash = epHash
                    };
                }
                else
                {
                    installerConfiguration = new InstallerConfiguration()
                    {
                        DiscoveryServerRoot = Config.DiscoveryServerRootStaging, // staging
                        ManifestServerRoot = Config.ManifestServerRootStaging, // staging
                        DiscoveryEndpointName = epEndpoint,
                        DiscoveryEndpointHash = epHash
                    };
                }
            }

            return installerConfiguration;
        }

        /// <summary>
        /// Acts only when the network becomes available. The work runs as a fire-and-forget task,
        /// so the handler returns at once, and any exception is caught and logged inside the task
        /// instead of being lost.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityChangedEventArgs e)
        {
            if (e.IsAvailable)
            {
                // Waits two seconds so the connection can settle. It then resumes each installing
                // app whose status reports a failed download, leaving paused or still-running
                // downloads alone.
                _ = Task.Run(async () =>
                {
                    // wait little bit for lengthenup network connection
                    await Task.Delay(1000 * 2);
                    try
                    {
                        _logger?.LogInformation("Retry to auto resume downloads on network change.");

                        foreach (IxtelinLocalApp app in _appInstaller.GetInstallingApps())
                        {
                            if (app.InstallStatus.IsDownloadFailed())
                            {
                                _logger?.LogInformation($"Auto resume dowonload {app.InternalName}");
                                _appInstaller.Resume(app.InternalName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Auto resume download failed.");
                    }
                });
            }
        }
    }
}
