/*
 * Defines the contract callers use to install and manage apps on a machine with attached devices.
 * Events report device connect and disconnect, and changes to the installed and installing app
 * sets. Methods query server catalogs and device info, and act on apps by name. Callers subscribe
 * to the events to follow install, update, repair and uninstall work started through the async
 * methods. The interface itself fixes no order of calls.
 */
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Hub
{
    /// <summary>
    /// Device connect and disconnect events use this delegate instead of EventHandler&lt;T&gt;, and
    /// handlers still get a sender and typed args.
    /// </summary>
    public delegate void IxtelinDeviceEventHandler(object sender, IxtelinDeviceEventArgs args);
    public interface IInstallerHub
    {
#pragma warning disable 0067
        event IxtelinDeviceEventHandler IxtelinDeviceConnected;
        event IxtelinDeviceEventHandler IxtelinDeviceDisconnected;
        event EventHandler<InstalledAppAddedArgs> InstalledAppAdded;
        event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved;
        event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated;
        /// <summary>
        /// Installing apps have their own add and remove events, separate from the installed set
        /// above, and GetInstallingApps returns the matching list.
        /// </summary>
        event EventHandler<InstallingAppAddedArgs> InstallingAppAdded;
        event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved;
        event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged;
        event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged;
        event EventHandler<AppInstalledArgs> AppInstalled;
        event EventHandler<AppUninstalledArgs> AppUninstalled;
        event EventHandler<AppLaunchedArgs> AppLaunched;

#pragma warning restore 0067

        string InstallFolder { get; set; }

        Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromoteApps(string promoterAppInternalName, bool isOfflineMode = false, bool isUninstall = false);
        Task<bool> GetLatestDetectManagerAsync(CancellationToken cancellationToken = default, bool isDMQa = false, bool isDMStaging = false);
        /// <summary>
        /// Unlike the other async queries, this one has no default for the cancellation token and
        /// takes it first, so every caller must pass one.
        /// </summary>
        Task<IxtelinDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vId, uint pId, uint eId, uint layoutId, bool isDeviceStaging = false);
        bool GetIxtelinDevice();
        Task InitDetectManager();
        Task DeleteLWI();
        InstallerConfiguration GetInstallConfig();
        /// <summary>
        /// Both this method and ScanAsync default culture to en-US when the caller passes none.
        /// </summary>
        Task<List<IxtelinServerApp>> GetServerAppsAsync(StartupOption startupOption, bool isOfflineMode = false, string culture = "en-US", CancellationToken cancellationToken = default);
        List<IxtelinLocalApp> GetInstalledApps();
        List<IxtelinLocalApp> GetInstallingApps();
        List<IxtelinLocalApp> GetWaitingApps();
        Task<List<IxtelinLocalApp>> ScanAsync(bool isOfflineMode = false, string culture = "en-US", CancellationToken cancellationToken = default);
        /// <summary>
        /// epName and epHash default to null and isSilent to false, the same optional tail that
        /// ForceInstallAsync and InstallWithUninstallAsync share.
        /// </summary>
        Task InstallAsync(string name, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        Task ForceInstallAsync(string name, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        /// <summary>
        /// Names to uninstall come as a Queue, so an implementation that dequeues them sees them in
        /// the order they were enqueued.
        /// </summary>
        Task InstallWithUninstallAsync(Queue<string> nameTobeUninstalled, string nameToBeInstalled, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        Task UpdateAsync(string name);
        Task RepairAsync(string name, bool isOfflineMode = false);
        Task Uninstall(string name, bool isSilent = false);
        /// <summary>
        /// Pause, Resume, Cancel and Launch are synchronous and identify an app only by its name.
        /// </summary>
        void Pause(string name);
        void Resume(string name);
        void Cancel(string name);
        void Launch(string name);
        Task UnregisterAppAsync(IxtelinLocalApp app);
        Task RegisterAppAsync(IxtelinLocalApp app);
        void Reboot();
        Task<IxtelinAppStatData> GetIxtelinAppStatDataAsync();

        bool IsSynapse3Installed();
        bool IsSynapse4BetaInstalled();
        string GetChromaAppPublicName();
        string GetPrimaryAppFromLaunchExeName(string launchExeName);

        void InitAliasMapping(Dictionary<string, string> aliasListMapping);
        void CorrectAppInternalName();
        bool IsSynapse4OrChromaCrossInstall(IxtelinServerApp serverApp, IxtelinLocalApp localApp);
    }
}
