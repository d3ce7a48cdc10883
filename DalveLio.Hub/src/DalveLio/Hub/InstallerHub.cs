using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalveLio.Core;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using DalveLio.Core.Common;
using DalveLio.Core.Events;
using DalveLio.Core.Exceptions;
using DalveLio.Core.Models;
using DalveLio.CompatibleV1;
using DalveLio.CompatibleV1.Central;
using IxtelinDetectManagerWrapper;
using ConfigurationException = DalveLio.Core.Exceptions.ConfigurationException;
using Config = DalveLio.Core.Common.Config;

namespace DalveLio.Hub;

public class InstallerHub : IInstallerHub
{
    /// <summary>
    /// Startup configured services.
    /// </summary>
    public static IServiceProvider Services { get; private set; }

    /// <summary>
    /// Hook InstalledAppAdded event of _installerCore
    /// </summary>
    public event EventHandler<InstalledAppAddedArgs> InstalledAppAdded
    {
        add => _installerCore.InstalledAppAdded += value;
        remove => _installerCore.InstalledAppAdded -= value;
    }

    /// <summary>
    /// Hook InstalledAppRemoved event of _installerCore
    /// </summary>
    public event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved
    {
        add => _installerCore.InstalledAppRemoved += value;
        remove => _installerCore.InstalledAppRemoved -= value;
    }

    /// <summary>
    /// Hook InstalledAppUpdated event of _installerCore
    /// </summary>
    public event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated
    {
        add => _installerCore.InstalledAppUpdated += value;
        remove => _installerCore.InstalledAppUpdated -= value;
    }

    /// <summary>
    /// Hook InstallingAppAdded event of _installerCore
    /// </summary>
    public event EventHandler<InstallingAppAddedArgs> InstallingAppAdded
    {
        add => _installerCore.InstallingAppAdded += value;
        remove => _installerCore.InstallingAppAdded -= value;
    }

    /// <summary>
    /// Hook InstallingAppRemoved event of _installerCore
    /// </summary>
    public event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved
    {
        add => _installerCore.InstallingAppRemoved += value;
        remove => _installerCore.InstallingAppRemoved -= value;
    }

    /// <summary>
    /// Hook AppInstallStatusChanged event of _installerCore
    /// </summary>
    public event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged
    {
        add => _installerCore.AppInstallStatusChanged += value;
        remove => _installerCore.AppInstallStatusChanged -= value;
    }

    /// <summary>
    /// Hook AppInstallProgressChanged event of _installerCore
    /// </summary>
    public event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged
    {
        add => _installerCore.AppInstallProgressChanged += value;
        remove => _installerCore.AppInstallProgressChanged -= value;
    }

    /// <summary>
    /// Raised after an app installed by _installerCore has been processed
    /// </summary>
    public event EventHandler<AppInstalledArgs> AppInstalled;

    /// <summary>
    /// Hook AppUninstalled event of _installerCore
    /// </summary>
    public event EventHandler<AppUninstalledArgs> AppUninstalled
    {
        add => _installerCore.AppUninstalled += value;
        remove => _installerCore.AppUninstalled -= value;
    }

    public event EventHandler<AppLaunchedArgs> AppLaunched
    {
        add => _installerCore.AppLaunched += value;
        remove => _installerCore.AppLaunched -= value;
    }

    public event IxtelinDeviceEventHandler IxtelinDeviceConnected;

    public event IxtelinDeviceEventHandler IxtelinDeviceDisconnected;

    #region Properties

    /// <summary>
    /// Set/Get the location of InstallFolder
    /// </summary>
    public string InstallFolder
    {
        get => _installerCore.InstallFolder;
        set => _installerCore.InstallFolder = value;
    }
    #endregion

    #region Interfaces of _installerCore

    public readonly string IxtelinServerAppData;

    

    public string IxtelinLocalAppData;

    /// <summary>
    /// The log
    /// </summary>
    private readonly ILogger log;

    /// <summary>
    /// The installConfig
    /// </summary>
    private readonly InstallerConfiguration installConfig;

    /// <summary>
    /// The _installerCore
    /// </summary>
    private readonly IDalveLioCore _installerCore;

    /// <summary>
    /// The startupOptions
    /// </summary>
    private readonly StartupOption startupOptions;

    /// <summary>
    /// The updateUtil
    /// </summary>
    private readonly IUpdateUtil updateUtil;

    private KinesisBigDataClient kinesisBigDataClient;

    #endregion

    #region Method
    public InstallerHub(ILogger logger, StartupOption startupOptions)
    {
        log = logger;
        this.startupOptions = startupOptions;

        //configure the api service instance
        Services = this.ConfigureServices();
        updateUtil = Services.GetRequiredService<IUpdateUtil>();
        kinesisBigDataClient = Services.GetRequiredService<KinesisBigDataClient>();

        // The cache folders must exist before the core is built with their paths. These
        // Application properties must already be set, or ToString throws on null.
        CreateCacheFolder();
        _installerCore = new DalveLioCore(this.startupOptions.EndPointName,
         this.startupOptions.EndPointHash,
         this.startupOptions.IsStaging,
         Application.Current.Properties["ManifestCachePath"].ToString(),
         Application.Current.Properties["DownloadCachePath"].ToString(),
         Application.Current.Properties["AppIconCachePath"].ToString(),
         Application.Current.Properties["DeviceImageCachePath"].ToString(),
         Application.Current.Properties["AppMarketMediaCachePath"].ToString(),
         Application.Current.Properties["AppUspCachePath"].ToString(),
         Application.Current.Properties["AppPromotionCachePath"].ToString(),
         logger
        );

        _installerCore.InstalledAppAdded += _installerCore_InstalledAppAdded;
        _installerCore.InstalledAppRemoved += _installerCore_InstalledAppRemoved;
        _installerCore.AppInstalled += _installerCore_AppInstalled;
        _installerCore.AppInstallStatusChanged += _installerCore_AppInstallStatusChanged;
        _installerCore.AppLaunched += _installerCore_AppLaunched;
        // Reads the install config through _installerCore, so it has to follow the core's
        // construction.
        installConfig = this.GetInstallConfig();
        
    }

    private void _installerCore_AppInstallStatusChanged(object sender, AppInstallStatusChangedArgs e)
    {
        // Status changes that carry no app are ignored, so they send no event.
        if (e.App == null)
            return;

        var promoteMethod = BigDataHelper.GetPromoteMethod(e.App.InternalName.ToLower(), startupOptions.AppInternalName);
        if (e.App.InstallStatus == InstallStatus.FailedInstall)
        {
            SendBigData(IxtelinEventCategory.Promo, IxtelinEventAction.FailedInstall, promoteMethod, e.App.InternalName.ToLower());
        }
        else if (e.App.InstallStatus == InstallStatus.CancelledInstall)
        {
            // A cancelled install is reported only in silent mode. It is recorded as an Install
            // FailedInstall with a fixed promote method rather than the computed one.
            if (startupOptions.IsSilent)
            {
                SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.FailedInstall, IxtelinEventPromoteMethod.Ext_AppUpdate, e.App.InternalName.ToLower());
            }
        }
        else if (e.App.InstallStatus == InstallStatus.PausedDownload)
        {
            SendBigData(IxtelinEventCategory.Promo, IxtelinEventAction.DownloadPaused, promoteMethod, e.App.InternalName.ToLower());
        }

        // Runs independently of the status branches above. It sends a Finished event whenever
        // download progress equals 1 and the change is neither a repair nor an update.
        if (e.App.InstallProgress.DownloadProgressPercentage == 1 && !e.IsRepair && !e.IsUpdate)
        {
            SendBigData(IxtelinEventCategory.Promo, IxtelinEventAction.Finished, promoteMethod, e.App.InternalName.ToLower());
        }
    }

    /// <summary>
    /// async void because it is an event handler. Exceptions thrown after the first await are not
    /// returned to _installerCore.
    /// </summary>
    private async void _installerCore_AppInstalled(object sender, AppInstalledArgs e)
    {
        // only send bigdata event when it is in install scenario.
        var promoteMethod = BigDataHelper.GetPromoteMethod(e.App.InternalName?.ToLower(), startupOptions.AppInternalName);
        if (e.IsInstall)
        {
            if (e.App.InternalName != null)
            {
                if (e.App.InternalName.ToLower() == startupOptions.AppInternalName.ToLower() && !startupOptions.IsUninstall)
                {
                    // In silent mode each send and the registration below are awaited, so they
                    // complete before AppInstalled is raised. Otherwise they run in the background
                    // and may still be pending when AppInstalled fires.
                    if (startupOptions.IsSilent)
                    {
                        await SendBigData(IxtelinEventCategory.App, IxtelinEventAction.AppInstalled, promoteMethod, e.App.InternalName.ToLower());
                        // The Finished event sends InternalName without lowering its case, unlike
                        // the AppInstalled event.
                        await SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Finished, promoteMethod, e.App.InternalName);
                    }
                    else
                    {
                        _ = SendBigData(
                            IxtelinEventCategory.App,
                            IxtelinEventAction.AppInstalled,
                            promoteMethod,
                            e.App.InternalName.ToLower());
                        _ = SendBigData(
                            IxtelinEventCategory.Install,
                            IxtelinEventAction.Finished,
                            promoteMethod,
                            e.App.InternalName);

                    }
                }
                else
                {
                    _ = SendBigData(
                        IxtelinEventCategory.Install,
                        IxtelinEventAction.Finished,
                        promoteMethod,
                        e.App.InternalName
                    );
                }
            }
        }

        // Registration with Central happens for every installed app flagged for it, not only on
        // fresh installs.
        if (e.App.PrimaryModule.IsRegisterForCentral)
        {
            if (startupOptions.IsSilent)
                await RegisterAppAsync(e.App);
            else
                _ = RegisterAppAsync(e.App);
        }
        else
        {
            log.LogInformation("{0} is not managed by Central, so do not register", e.App.PublicName);
        }

        // Both registry values are skipped when the module has no uninstall registry key. They
        // point the entry's uninstall and modify actions at the same command.
        SetUnisntallPathToDalveLio2(e.App.PrimaryModule.UninstallFilePathRegistryKey, Config.DalveLio2UninstallPathWithPara);
        SetModifyPathToDalveLio2(e.App.PrimaryModule.UninstallFilePathRegistryKey, Config.DalveLio2UninstallPathWithPara);
        // Raised last, after big data, registration and registry writes have run or been started.
        AppInstalled?.Invoke(this, e);
    }

    private void _installerCore_InstalledAppRemoved(object sender, InstalledAppRemovedArgs e)
    {
        if (e.App.InternalName != null)
        {
            // A cached uninstall reason is sent along with the event. Without one, the event goes
            // with null reason fields.
            var reasonInfo = BigDataHelper.GetUninstallReasonCache(e.App.InternalName.ToLower());
            if (reasonInfo != null)
            {
                BigDataHelper.SendBigData(
                    log,
                    kinesisBigDataClient,
                    startupOptions,
                    IxtelinEventCategory.Uninstall,
                    IxtelinEventAction.Finished,
                    IxtelinEventPromoteMethod.Ext_ProgramUninstall,
                    e.App.InternalName.ToLower(),
                    IxtelinSocialPlatform.None,
                    reasonInfo.Item1, reasonInfo.Item2);
            }
            else
            {
                SendBigData(IxtelinEventCategory.Uninstall,
                    IxtelinEventAction.Finished, IxtelinEventPromoteMethod.Ext_ProgramUninstall, e.App.InternalName.ToLower());
            }
        }

        if (e.App.PrimaryModule.IsRegisterForCentral)
            UnregisterAppAsync(e.App);
        else
            log.LogInformation("{0} is not managed by Central, so do not unregister", e.App.PublicName);
    }

    private void _installerCore_InstalledAppAdded(object sender, InstalledAppAddedArgs e)
    {
    }

    private void _installerCore_AppLaunched(object sender, AppLaunchedArgs e)
    {
        if (e.App.InternalName != null) { }
    }

    private IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddScoped<IUpdateUtil, UpdateUtil>();
        services.AddScoped<IAccountManager, AccountManagerClient>();
        

        // One big data client is shared for the whole process and tagged with this assembly's
        // version. It is built lazily on first resolve.
        services.AddSingleton<KinesisBigDataClient>(serviceProvider => new KinesisBigDataClient(Assembly.GetExecutingAssembly().GetName().Version.ToString(), null));

        return services.BuildServiceProvider();
    }



    /// <summary>
    /// Gets promote apps by primary app (internal name).
    /// Promote these front-end installed apps and skip the installed apps (no setup can be found)
    /// </summary>
    /// <param name="promoterAppInternalName">The promoterAppInternalName</param>
    /// <param name="isOfflineMode">
    ///    <value>
    ///         <c>true</c> if [is offline mode]; otherwise, <c>false</c>.
    ///    </value>
    /// </param>
    /// <returns>
    ///     <c>PromoteApps</c>.
    ///     key is the order index, value is an instance of IxtelinServerApp
    ///     promote apps :
    ///             1 - stay on the server, 
    ///             2 - remove the installed apps
    /// </returns>
    public async Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromoteApps(string promoterAppInternalName, bool isOfflineMode = false, bool isUninstall = false)
    {
        var name = string.Empty;
        // Promoter names are first mapped through the alias table, whose keys are lower case after
        // InitAliasMapping. An unmapped name passes through unchanged.
        var mappedName = IxtelinAppNamesMapping.AliasMapping.TryGetValue(promoterAppInternalName, out name!) ? name : promoterAppInternalName;
        var appList = await _installerCore.GetPromotionAppsAsync(mappedName, isOfflineMode, isUninstall);

        // set right "app.PrimaryModule.IsPromoted"
        var app = appList.FirstOrDefault(p => p.Value.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower());

        if (app.Value != null)
        {
            appList.Remove(app.Key);
        }

        // Installed and installing apps are dropped from the suggestions. Only the first entry
        // matching each app by case-insensitive name is removed.
        var installedApps = _installerCore.GetInstalledApps();

        foreach (var installedApp in installedApps)
        {
            var result = appList.FirstOrDefault(p => p.Value.AppInternalName.ToLower() == installedApp.InternalName.ToLower());
            if (result.Value != null)
            {
                appList.Remove(result.Key);
            }
        }

        var installingApps = _installerCore.GetInstallingApps();

        foreach (var installingApp in installingApps)
        {
            var result = appList.FirstOrDefault(p => p.Value.AppInternalName.ToLower() == installingApp.InternalName.ToLower());
            if (result.Value != null)
            {
                appList.Remove(result.Key);
            }
        }

        // Returned sorted by key, which is the display order index.
        return appList.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value);
    }

    /// <summary>
    /// Gets the latest DetectManager asynchronous.
    /// </summary>
    /// <param name="cancellationToken">The cancellationToken.</param>
    /// <param name="isDMQa">DM QA</param>
    /// <param name="isDMStaging">DM Staging</param>
    /// <returns>
    /// -   <see cref="bool" />: true if new DM was fetched, false if not.
    /// </returns>
    public async Task<bool> GetLatestDetectManagerAsync(CancellationToken cancellationToken, bool isDMQa = false, bool isDMStaging = false)
    {
        return await _installerCore.GetLatestDetectManagerAsync(isDMQa, isDMStaging);
    }

    /// <summary>
    /// Gets the device information asynchronous.
    /// </summary>
    /// <param name="cancellationToken">The cancellationToken.</param>
    /// <param name="vid">The vendor identifier.</param>
    /// <param name="pid">The peripheral identifier.</param>
    /// <param name="eid">The edition identifier.</param>
    /// <param name="lid">The layout identifier.</param>
    /// <param name="isDeviceStaging">if set to <c>true</c> [is device staging].</param>
    /// <returns>
    /// For a <c>IxtelinDeviceInfo</c>, if found, then:
    ///  -   <see cref="IxtelinDeviceInfo" /> and PluginDownloadUrl != NullOrEmpty: has update
    ///  -   <see cref="IxtelinDeviceInfo" /> and PluginDownloadUrl == NullOrEmpty: no update
    ///  -   <see cref="IxtelinDeviceInfo" /> was null: not found.
    /// </returns>
    public async Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint lid, bool isDeviceStaging = false)
    {
        return await _installerCore.GetDeviceInfoAsync(cancellationToken, vid, pid, eid, lid, isDeviceStaging);
    }
    public bool GetIxtelinDevice()
    {
        return false;
    }

    public async Task InitDetectManager()
    {
        DetectManagerWrapper.DeviceDetectedEvent += DetectManagerWrapper_DeviceDetectedEvent;

        await Task.Run(DetectManagerWrapper.Initialize);
    }

    public void DeinitDetectManager()
    {
        DetectManagerWrapper.DeviceDetectedEvent -= DetectManagerWrapper_DeviceDetectedEvent;
    }

    public async Task DeleteLWI()
    {
        await DalveLioSpaceCleaner.CleanAsync();
    }

    /// <summary>
    /// Gets the installation config.
    /// </summary>
    /// <returns>
    ///  -   <see cref="InstallerConfiguration" />
    /// </returns>
    public InstallerConfiguration GetInstallConfig()
    {
        var epName = this.startupOptions.EndPointName;
        var epHash = this.startupOptions.EndPointHash;
        return _installerCore.GetInstallConfig(startupOptions.IsStaging, epName, epHash);
    }

    /// <summary>
    /// Scans from Server.
    /// </summary>
    /// <param name="startupOption">startupOption</param>
    /// <param name="isOfflineMode">
    ///   <c>true</c> if [is offline mode]; otherwise, <c>false</c>.
    /// </param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>IxtelinServerApp list.</returns>
    public async Task<List<IxtelinServerApp>> GetServerAppsAsync(StartupOption startupOption, bool isOfflineMode = false,  string culture = "en-US", CancellationToken cancellationToken = default(CancellationToken))
    {
        // startupOption is dereferenced before the ?. checks, so a null argument throws on the
        // first line anyway.
        var serverList = await _installerCore.GetServerAppsAsync(
            startupOption.AnalyticTool,
            isOfflineMode,
            startupOption?.EndPointName,
            startupOption?.EndPointHash,
            startupOption != null && startupOption.IsStaging,
            startupOption.IsBeta,
            startupOption.BetaTag,
            culture,
            cancellationToken);
        // Builds an alias-to-app map from server manifests. Where two apps, or one app twice,
        // declare the same alias in any letter case, the first one keeps it.
        var aliasMapping = serverList.Where(p => p.Metadata != null).Select(p => new { p.AppInternalName, p.Metadata.Allias })
            .ToList();

        var mapAliasList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in aliasMapping)
        {
            foreach (var alias in mapping.Allias.ToList())
            {
                mapAliasList.TryAdd(alias, mapping.AppInternalName.ToString());
            }
        }
        // Replaces the shared alias table, then re-derives startupOptions.AppInternalName from it.
        // Callers relying on the corrected name must first await this method.
        InitAliasMapping(mapAliasList);
        log.LogInformation("startupOptions.Name:{0}", startupOptions.Name);
        CorrectAppInternalName();
        log.LogInformation("startupOptions.Name:{0} after Correction", startupOptions.Name);
        log.LogInformation("startupOptions.AppInternalName.fromManifestCorrection:{0}", startupOptions.AppInternalName.ToLower());
        return serverList;
    }

    /// <summary>
    /// Gets the installed apps.
    /// </summary>
    /// <returns>The installed apps list</returns>
    public List<IxtelinLocalApp> GetInstalledApps()
    {
        return _installerCore.GetInstalledApps();
    }

    /// <summary>
    /// Gets the installing apps.
    /// </summary>
    /// <returns>The installing apps list.</returns>
    public List<IxtelinLocalApp> GetInstallingApps()
    {
        return _installerCore.GetInstallingApps();
    }

    /// <summary>
    /// Gets the waitting apps.
    /// </summary>
    /// <returns>
    /// -   <see cref="List{IxtelinLocalApp}" />
    /// </returns>
    public List<IxtelinLocalApp> GetWaitingApps()
    {
        return _installerCore.GetWaitingApps();
    }

    /// <summary>
    /// Scans for local installed apps.
    /// </summary>
    /// <param name="isOfflineMode">
    ///    <value>
    ///         <c>true</c> if [is offline mode]; otherwise, <c>false</c>.
    ///    </value>
    /// </param>
    public Task<List<IxtelinLocalApp>> ScanAsync(bool isOfflineMode = false, string culture = "en-US", CancellationToken cancellationToken = default)
    {
        return _installerCore.ScanAsync(isOfflineMode, culture, cancellationToken);
    }

    /// <summary>
    /// Asynchronously installing the specified application / modules with their dependencies.
    /// </summary>
    /// <param name="appInternalName">The appInternalName.</param>
    /// <param name="isOfflineMode">
    ///    <value>
    ///         <c>true</c> if [is offline mode]; otherwise, <c>false</c>.
    ///    </value>
    /// </param>
    /// <param name="epName">The name of installation enpoint.</param>
    /// <param name="epHash">The endpoint guid.</param>
    public async Task InstallAsync(string appInternalName, bool isOfflineMode = false, string epName = null, string epHash = null
        , bool isSilent = false)
    {
        await _installerCore.InstallAsync(appInternalName, isOfflineMode, epName, epHash,isSilent);
    }

    /// <summary>
    /// Asynchronously installing the specified application / modules with their dependencies.
    /// </summary>
    /// <param name="appInternalName">The appInternalName.</param>
    /// <param name="isOfflineMode">
    ///    <value>
    ///         <c>true</c> if [is offline mode]; otherwise, <c>false</c>.
    ///    </value>
    /// </param>
    /// <param name="epName">The name of installation enpoint.</param>
    /// <param name="epHash">The endpoint guid.</param>
    public async Task ForceInstallAsync(string appInternalName, bool isOfflineMode = false, string epName = null, string epHash = null
        , bool isSilent = false)
    {
        await _installerCore.ForceInstallAsync(appInternalName, isOfflineMode, epName, epHash,isSilent);
    }


    /// <summary>
    /// Installs the giving List of app on the back of uninstalling the lastest app 
    /// </summary>
    /// <param name="uninstallAppName"></param>
    /// <param name="installAppName"></param>
    /// <param name="isOfflineMode"></param>
    /// <param name="epName"></param>
    /// <param name="epHash"></param>
    /// <param name="isSilent"></param>
    /// <returns></returns>
    public async Task InstallWithUninstallAsync(Queue<string> nameTobeUninstalled, string nameToBeInstalled, bool isOfflineMode = false, string epName = null, string epHash = null
    , bool isSilent = false)
    {
        await _installerCore.InstallWithUninstallAsync(nameTobeUninstalled, nameToBeInstalled, isOfflineMode, epName,
                 epHash, isSilent);

    }

    /// <summary>
    /// Updates the specified app name.
    /// </summary>
    /// <param name="name">The name.</param>

    public Task UpdateAsync(string name)
    {
        return _installerCore.UpdateAsync(name);
    }

    /// <summary>
    /// Repair the specified app name.
    /// </summary>
    public Task RepairAsync(string name, bool isOfflineMode = false)
    {
        return _installerCore.RepairAsync(name, isOfflineMode);
    }

    /// <summary>
    /// Uninstall the specified application name.
    /// </summary>
    /// <param name="name">The name.</param>
    public Task Uninstall(string name, bool isSilent = false)
    {
        return _installerCore.Uninstall(name, isSilent);
    }

    /// <summary>
    /// Pause an asynchronously downloading app.
    /// </summary>
    /// <param name="name">The name.</param>
    public void Pause(string name)
    {
        _installerCore.Pause(name);
    }

    /// <summary>
    /// Resume an asynchronously downloading app.
    /// </summary>
    /// <param name="name">The name.</param>
    public void Resume(string name)
    {
        _installerCore.Resume(name);
    }

    /// <summary>
    /// Cancel the asynchronously downloading app (clean files).
    /// </summary>
    /// <param name="name">The name.</param>
    public void Cancel(string name)
    {
        _installerCore.Cancel(name);
    }

    /// <summary>
    /// Launch the specified application.
    /// </summary>
    /// <param name="name">The name.</param>
    public void Launch(string name)
    {
        _installerCore.Launch(name);
    }

    /// <summary>
    /// Registers the device asynchronous.
    /// </summary>
    /// <param name="device">The device.</param>
    public async Task RegisterDeviceAsync(Device device)
    {
        await updateUtil.RegisterDevice(device);
    }

    /// <summary>
    /// Unregister the product from Ixtelin Central
    /// </summary>
    /// <param name="app"></param>
    /// <returns></returns>
    public async Task UnregisterAppAsync(IxtelinLocalApp app)
    {
        log.LogInformation("Start unregister app {0} to Central", app.PublicName);
        // When the Central process is not running, nothing is removed, and the modules stay
        // registered until a later call.
        if (!IsProcessRunning(Config.IxtelinCentralProcName))
        {
            log.LogInformation("Ixtelin Central Service is not running, so do not need to unregister");
            return;
        }
        foreach (var module in app.Modules)
        {
            // Silent mode removes modules on the calling flow. Otherwise each removal is pushed to
            // the thread pool, but the loop still waits for each one in turn.
            if (startupOptions.IsSilent)
            {
                await updateUtil.RemoveModule(app.InternalName, module.ModuleInternalName).ConfigureAwait(false);
            }
            else
            {
                await Task.Run(()=>updateUtil.RemoveModule(app.InternalName, module.ModuleInternalName));
            }
        }
    }

    public async Task RegisterAppAsync(IxtelinLocalApp app)
    {
        log.LogInformation("Start register app {0} to Central", app.PublicName);
        var icoPath = this.GetIcoPath(app.PrimaryModule.LauncherPath);

        // An explicit endpoint name from the startup options wins. Otherwise the discovery
        // endpoint from the install config is used.
        var epName = string.Empty;
        if(!string.IsNullOrEmpty(startupOptions.EndPointName))
        {
            epName = startupOptions.EndPointName;
        }
        else
        {
            epName = installConfig.DiscoveryEndpointName;
        }
        
        log.LogInformation("Try to register app {0}:{1} to Central", app.PublicName, app.Version);
        // The product is registered first and awaited, before its endpoint, launch details and
        // modules are set.
        await updateUtil.RegisterProductWithDisplayVersion(app.InternalName, app.Version, app.Version.ToString(), icoPath).ConfigureAwait(false);
        log.LogInformation("Try to register app endpoint {0}:{1} to Central", app.PublicName, epName);
        // Not awaited, so setting the endpoint may finish after this method returns.
        _ = updateUtil.SetEndpoint(app.InternalName,epName).ConfigureAwait(false);
        log.LogInformation("Try to register app LaunchDetails {0}:{1} to Central", app.PublicName, app.PrimaryModule.LauncherPath);
        //Path Route, Params
        updateUtil.SetLaunchDetails(app.InternalName, Environment.ExpandEnvironmentVariables(app.PrimaryModule.LauncherPath), string.Empty);
        foreach (var item in app.Modules)
        {
            log.LogInformation("Try to register Module {0}:{1} to Central", item.ModuleInternalName, item.ModuleVersion);
            var module = new UpdateModule()
            {
                Name = item.ModuleInternalName,
                Version = item.ModuleVersion,
                DisplayVersion = item.ModuleVersion.ToString()
            };
            await updateUtil.RegisterModule(app.InternalName, item.ModuleInternalName, item.ModuleVersion, module)
                .ConfigureAwait(false);
        }
        
    }

    /// <summary>
    /// Registers the application asynchronous.
    /// </summary>
    /// <param name="appInternalName">The internal name of the app.</param>
    /// <param name="appVersion">The version of the app.</param>
    public async Task RegisterAppAsync(string appInternalName, string appVersion)
    {
        log.LogInformation("Start register app {0}:{1} to Central", appInternalName, appVersion);
        if(startupOptions.IsSilent)
            await Task.Run(() => updateUtil.RegisterProduct(appInternalName, new Version(appVersion))).ConfigureAwait(false);
        else
            await Task.Run(() => updateUtil.RegisterProduct(appInternalName, new Version(appVersion)));

    }

    /// <summary>
    /// Reboot the specified Module.
    /// </summary>
    public void Reboot()
    {
        _installerCore.Reboot();
    }

    /// <summary>
    /// get local app's stat data
    /// </summary>
    /// <returns></returns>
    public async Task<IxtelinAppStatData> GetIxtelinAppStatDataAsync()
    {
        return await _installerCore.GetStatData();
    }

    /// <summary>
    /// detect the synapse 3 /  chroma is installed by installer v1 or not
    /// </summary>
    /// <returns></returns>
    public bool IsSynapse3Installed()
    {
        return _installerCore.IsSynapse3Installed();
    }

    /// <summary>
    /// if synapse 4 beta is installed
    /// </summary>
    /// <returns></returns>
    public bool IsSynapse4BetaInstalled()
    {
        return _installerCore.IsSynapse4BetaInstalled();
    }

    /// <summary>
    /// the public name of the Chroma app integrated into Synpase 3
    /// </summary>
    public string GetChromaAppPublicName() { return _installerCore.GetChromaAppPublicName(); }

    public void InitAliasMapping(Dictionary<string, string> aliasListMapping)
    {
        // Clears the table first, so only the latest server list's aliases remain. Keys and values
        // are stored lower case.
        IxtelinAppNamesMapping.AliasMapping.Clear();
        foreach (var item in aliasListMapping)
        {
            IxtelinAppNamesMapping.AliasMapping.Add(item.Key.ToLower(), item.Value.ToLower());
        }
    }

    /// <summary>
    /// return primary app internal Name
    /// </summary>
    /// <param name="launchExeName"></param>
    /// <returns></returns>
    public string GetPrimaryAppFromLaunchExeName(string launchExeName)
    {
        var primaryAppInternalName = string.Empty;
        // Null or empty input yields an empty string, never null.
        if (string.IsNullOrEmpty(launchExeName))
        {
            return primaryAppInternalName;
        }

        //for the manifest has launch exe name, but no alias list 
        var appName = IxtelinAppNamesMapping.AliasMapping.Values.FirstOrDefault(launchExeName.ToLower().Equals);

        if (appName != null)
        {
            return appName;
        }

        // Falls back to the first alias contained anywhere in the lower-cased exe name. With
        // overlapping aliases, dictionary order decides which one matches.
        var key = IxtelinAppNamesMapping.AliasMapping.Keys.FirstOrDefault(launchExeName.ToLower().Contains);

        if (key != null)
        {
            IxtelinAppNamesMapping.AliasMapping.TryGetValue(key, out primaryAppInternalName);
            return primaryAppInternalName;
        }

        return primaryAppInternalName;
    }
    /// <summary>
    /// if the manifest is outofdate, specicially the IxtelinSynapse3 manifest didn't containe the alias list of IxtelinSynapse etc
    /// use this method to correct the appname;
    /// </summary>
    public void CorrectAppInternalName()
    {
        // Resolves in order: current AppInternalName, then startup Name, then a default from the
        // short-name table.
        var appName = GetPrimaryAppFromLaunchExeName(startupOptions.AppInternalName.ToLower());

        if (!string.IsNullOrEmpty(appName))
        {
            startupOptions.AppInternalName = appName;
            log.LogInformation("startupOptions.AppInternalName.fromLaunchExeAppName:{0}", startupOptions.AppInternalName.ToLower());
            return;
        }

        appName = GetPrimaryAppFromLaunchExeName(startupOptions.Name.ToLower());
        if (!string.IsNullOrEmpty(appName))
        {
            startupOptions.AppInternalName = appName;
            log.LogInformation("startupOptions.AppInternalName.fromStartupOptions.Name:{0}", startupOptions.AppInternalName.ToLower());
        }

        //if is still empthy, try to match the short name
        if (string.IsNullOrEmpty(appName))
        {
            startupOptions.AppInternalName =
                IxtelinAppNamesMapping.IxtelinShortNameMapping.Values.FirstOrDefault(p => p.Contains("anne"));
            log.LogInformation("startupOptions.AppInternalName.fromDefault:{0}", startupOptions.AppInternalName.ToLower());
        }

    }

    public bool IsSynapse4OrChromaCrossInstall(IxtelinServerApp serverApp, IxtelinLocalApp localApp)
    {
        return _installerCore.IsSynapse4OrChromaCrossInstall(serverApp, localApp);
    }

    #region Private function
    /// <summary>
    /// Creates the cache folder.
    /// </summary>
    private void CreateCacheFolder()
    {
        try
        {
            // Only the manifest and download caches are created here. Failures are logged and
            // construction continues.
            Directory.CreateDirectory(Application.Current.Properties["ManifestCachePath"].ToString());
            Directory.CreateDirectory(Application.Current.Properties["DownloadCachePath"].ToString());
        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);
        }
    }

    private void DetectManagerWrapper_DeviceDetectedEvent(bool isConnected, uint venderId, uint productId, uint editionId, uint layoutId, ulong handle)
    {
        // Every failure here is caught and logged, so neither the connected nor the disconnected
        // event is raised for a device whose details could not be read.
        try
        {
            // Packs the edition into the high 16 bits of the product id before querying the
            // wrapper; e.g. editionId 2, productId 0x0084 gives 0x00020084. The event args still
            // carry the unpacked productId and editionId.
            var pid = ((editionId << 16) + productId);
            var name = DetectManagerWrapper.GetDeviceName(venderId, pid, handle);
            var edi = DetectManagerWrapper.GetDeviceEdition(venderId, pid, handle);
            // Stays 0 when the wrapper returns no layout for the device.
            uint lid = 0;
            var layout = DetectManagerWrapper.GetDeviceLayout(venderId, pid, handle);
            if (layout != null)
            {
                lid = (uint)layout;
            }

            log.LogInformation("Detected Device: VID = {0}, PID = {1}, EID = {2}, DeviceName = {3}, LayoutId = {4}", venderId, productId, editionId, name, lid);
            if (isConnected)
            {
                IxtelinDeviceConnected?.Invoke(this, new IxtelinDeviceEventArgs(true, venderId, productId, editionId, lid, handle, name));
            }
            else
            {
                IxtelinDeviceDisconnected?.Invoke(this, new IxtelinDeviceEventArgs(false, venderId, productId, editionId, lid, handle, name));
            }
        }
        catch (Exception ex)
        {
            log.LogError("Failed to get device name");
            log.LogError(ex.Message);
        }
    }
    
    private void SetUnisntallPathToDalveLio2(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        // Writes to the key exactly as given. Null or empty keys are ignored by the caller-side
        // check above.
        RegistryHelper.SetRegistryValue(key, "UninstallString", value);
    }

    private void SetModifyPathToDalveLio2(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        RegistryHelper.SetRegistryValue(key, "ModifyPath", value);
    }
    private async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod promoteMethod, string appInternalName)
    {
        // Goes out without a social platform or uninstall reason.
        await BigDataHelper.SendBigData(log, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, promoteMethod, appInternalName, IxtelinSocialPlatform.None, null, null);
    }

    /// <summary>
    /// Find and get ico path
    /// </summary>
    /// <param name="absoluteLaunchPath">tuple of relativeLaunchPath and absoluteLaunchPath</param>
    /// <returns>The path for ico</returns>
    private string GetIcoPath(string absoluteLaunchPath)
    {
        string icoPath = string.Empty;
        if (string.IsNullOrEmpty(icoPath))
        {
            try
            {
                if (!string.IsNullOrEmpty(absoluteLaunchPath))
                {
                    var parentFolder = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(absoluteLaunchPath));
                    // EnumerateFiles never returns null. When the folder holds no .ico,
                    // FirstOrDefault yields null, so the result can be null, empty or a path.
                    if (Directory.EnumerateFiles(parentFolder, "*.ico", SearchOption.TopDirectoryOnly) != null)
                    {
                        icoPath = Directory.EnumerateFiles(parentFolder, "*.ico", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a missing folder are only logged, and the path returned is empty.
                log?.LogError($"Failed to get fallback icon from (absoluteLaunchPath): {ex.Message}", ex);
            }
        }
        return icoPath;
    }

    private bool IsProcessRunning(string procName)
    {
        var result = false;
        try
        {
            // The name is matched without an extension. Any error while listing processes counts
            // as not running.
            var processes = Process.GetProcessesByName(procName);
            if(processes!=null && processes.Length > 0)
            {
                result = true;
            }
        }
        catch(Exception ex)
        {
            result = false;

        }
        return result;
    }
    #endregion
    #endregion
}
