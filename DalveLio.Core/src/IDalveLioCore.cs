/*
 * Defines what the hub can ask of the core: the server catalogue and promotion material, the local
 * apps in three groups (installed, installing, waiting), install, update, repair and uninstall
 * jobs, launching, device info and stat data. Jobs and the pause, resume, cancel and launch calls
 * take the app's internal name as a string. The events report changes to the installed set, to the
 * install queue, and to a job's status and progress, so a caller can listen instead of polling the
 * three lists.
 */
using Ixtelin.Analytics;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core
{
    /// <summary>
    /// What the hub calls: the catalogue, the install queue, the installed apps,
    /// launch, device info, stat data and the detect manager.
    /// </summary>
    public interface IDalveLioCore
    {
        /// <summary>
        /// These three report changes to the set of installed apps.
        /// </summary>
        event EventHandler<InstalledAppAddedArgs> InstalledAppAdded;
        event EventHandler<InstalledAppRemovedArgs> InstalledAppRemoved;
        event EventHandler<InstalledAppUpdatedArgs> InstalledAppUpdated;
        /// <summary>
        /// These two report an app entering or leaving the install queue.
        /// </summary>
        event EventHandler<InstallingAppAddedArgs> InstallingAppAdded;
        event EventHandler<InstallingAppRemovedArgs> InstallingAppRemoved;
        /// <summary>
        /// Status and progress of a queued job arrive separately, so a listener that shows a
        /// progress bar needs both.
        /// </summary>
        event EventHandler<AppInstallStatusChangedArgs> AppInstallStatusChanged;
        event EventHandler<AppInstallProgressChangedArgs> AppInstallProgressChanged;
        event EventHandler<AppInstalledArgs> AppInstalled;
        event EventHandler<AppUninstalledArgs> AppUninstalled;
        event EventHandler<AppLaunchedArgs> AppLaunched;

        /// <summary>
        /// Settable, so the caller can change the install folder at run time.
        /// </summary>
        string InstallFolder { get; set; }

        /// <summary>
        /// Every parameter after the analytics object is optional, so callers name only the ones
        /// they change.
        /// </summary>
        Task<List<IxtelinServerApp>> GetServerAppsAsync(IxtelinAnalytics analytics, bool isOfflineMode = false, string epName = null, string epHash = null, bool isStaging = false, bool isBeta = false, string betaTag = "", string locale = "en-US", CancellationToken cancellationToken = default, bool isUninstall = false);
        Task<Dictionary<int, IxtelinServerAppPromotionMaterial>> GetPromotionAppsAsync(string promoterAppInternalName, bool isOfflineMode = false, bool isUninstall = false, bool isBeta = false, string betaTag = "");
        List<IxtelinLocalApp> GetInstalledApps();
        List<IxtelinLocalApp> GetInstallingApps();
        List<IxtelinLocalApp> GetWaitingApps();
        Task<List<IxtelinLocalApp>> ScanAsync(bool isOfflineMode = false, string culture = "en-US", CancellationToken cancellationToken = default);
        bool IsSynapse4OrChromaCrossInstall(IxtelinServerApp serverApp, IxtelinLocalApp localApp);
        Task InstallAsync(string name, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        Task ForceInstallAsync(string name, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        Task UpdateAsync(string name);
        Task RepairAsync(string name, bool isOfflineMode = false);
        /// <summary>
        /// The apps to remove come as a Queue, which hands its names out first in, first out.
        /// </summary>
        Task InstallWithUninstallAsync(Queue<string> namesTobeUninstalled, string nameToBeInstalled, bool isOfflineMode = false, string epName = null, string epHash = null, bool isSilent = false);
        /// <summary>
        /// Returns a Task like the other jobs, so a caller awaits it.
        /// </summary>
        Task Uninstall(string name, bool isSilent = false);
        /// <summary>
        /// These three return nothing and take only the name, so a caller learns the result from
        /// the status events.
        /// </summary>
        void Pause(string name);
        void Resume(string name);
        void Cancel(string name);
        void Launch(string name);
        void Reboot();
        Task<IxtelinAppStatData> GetStatData();
        bool IsSynapse3Installed();
        bool IsSynapse4BetaInstalled();
        string GetChromaAppPublicName();
        Task<bool> GetLatestDetectManagerAsync(bool isDMQa = false, bool isDMStaging = false);
        /// <summary>
        /// The result is nullable, so a caller must handle getting no device info back.
        /// </summary>
        Task<IxtelinDeviceInfo?> GetDeviceInfoAsync(CancellationToken cancellationToken, uint vid, uint pid, uint eid, uint lid, bool isDeviceStaging = false);
        /// <summary>
        /// Synchronous, unlike the other server-related calls.
        /// </summary>
        InstallerConfiguration GetInstallConfig(bool isStaging, string epEndpoint, string epHash);
    }
}
