/*
 * Keeps an in-memory queue of apps to download, install or uninstall, and moves each one through
 * its InstallStatus lifecycle. The public calls (Install, Uninstall, Pause, Resume, Cancel) change
 * an item's status under _lock, then start one of two processing loops. ProcessDownload fetches
 * and hash-checks module installers into the download cache, and hands items that reach a
 * wait-for-install status to ProcessInstallAndUninstall. That loop runs the installer or
 * uninstaller processes and updates InstalledRegistry. Each loop runs as a single instance,
 * guarded by an Interlocked flag and a one-slot semaphore, and takes the first matching item in
 * queue order; status and progress events are raised after the lock is released.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DalveLio.Core.Common;
using DalveLio.Core.Downloader;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Core.IxtelinException;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Install
{
    /// <summary>
    /// An item leaves _installItems when its install succeeds, when its uninstall finishes with
    /// either result, or when it is cancelled. It stays in the queue with a paused or failed status
    /// otherwise, so later calls can resume or retry it.
    /// </summary>
    internal class AppInstaller
    {
        /// <summary>
        /// Names of machine-wide mutexes; a named Mutex is shared by every process that opens the
        /// same name.
        /// </summary>
        private const string DownloadMutexName = "DalveLioDownloadMutex";
        private const string InstallAndUninstallMutexName = "DalveLioInstallAndUninstallMutex";

        private readonly ILogger _logger;
        private readonly InstalledRegistry _installedRegistry;
        private readonly Downloader.ManifestDownloader _manifestDownloader;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Installers are saved here under GetInstallerFileName(). DownloadApp writes the file and
        /// InstallApp requires it to still exist, so both build the path the same way.
        /// </summary>
        private readonly string _downloadCacheFolder;
        private readonly Mutex _downloadMutex;
        private readonly Mutex _installAndUninstallMutex;
        /// <summary>
        /// One-slot semaphores, released in each loop's finally block; a loop that finds its
        /// semaphore taken sets the matching IsAnotherProcess* flag while it waits.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore;
        private readonly SemaphoreSlim _installAndUninstallSemaphore;

        /// <summary>
        /// 0 while no loop runs, 1 while one does. Set with Interlocked.CompareExchange on entry,
        /// and cleared with Volatile.Write both under _lock when the queue has no more work and
        /// again in finally.
        /// </summary>
        private int _isProcessingDownload = 0;
        private int _isProcessingInstallAndUninstall = 0;

        /// <summary>
        /// Guards _installItems and every item's InstallStatus; all status transitions happen
        /// inside it, and events are raised only after it is released.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Kept in insertion order, and both loops use Find, so the earliest item in a matching
        /// status runs first. The public methods look an app up by AppIneternalName before adding,
        /// so one name has at most one item here.
        /// </summary>
        private readonly List<AppInstallItem> _installItems = new List<AppInstallItem>();

        public string InstallFolder { get; set; } = string.Empty;

        public AppInstaller(
            InstalledRegistry installedRegistry,
            Downloader.ManifestDownloader manifestDownloader,
            IHttpClientFactory httpClientFactory,
            string downloadCacheFolder,
            ILogger logger)
        {
            _logger = logger;
            _installedRegistry = installedRegistry;
            _manifestDownloader = manifestDownloader;
            _httpClientFactory = httpClientFactory;
            _downloadCacheFolder = downloadCacheFolder;

            // initiallyOwned is false, so constructing the installer opens or creates the mutexes
            // without taking ownership of them.
            _downloadMutex = new Mutex(false, DownloadMutexName);
            _installAndUninstallMutex = new Mutex(false, InstallAndUninstallMutexName);
            _downloadSemaphore = new SemaphoreSlim(1, 1);
            _installAndUninstallSemaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// IsAnotherProcessDownloading and IsAnotherProcessInstalling are true only while a loop is
        /// blocked on its semaphore, and are reset once it gets in.
        /// </summary>
        public bool IsAnotherProcessDownloading { get; private set; }
        public bool IsAnotherProcessInstalling { get; private set; }
        public bool IsAnotherProcessUninstalling { get; private set; }

        /// <summary>
        /// These are raised synchronously on whichever thread made the change: the caller of a
        /// public method, a processing loop, or a download progress callback.
        /// </summary>
        public event EventHandler<InstallingAppAddedArgs>? InstallingAppAdded;
        public event EventHandler<InstallingAppRemovedArgs>? InstallingAppRemoved;
        public event EventHandler<AppInstallStatusChangedArgs>? AppInstallStatusChanged;
        public event EventHandler<AppInstallProgressChangedArgs>? AppInstallProgressChanged;
        public event EventHandler<AppInstalledArgs>? AppInstalled;
        public event EventHandler<AppUninstalledArgs>? AppUninstalled;

        /// <summary>
        /// Retrieve the apps in the installation queue.
        /// </summary>
        /// <returns></returns>
        public List<IxtelinLocalApp> GetInstallingApps()
        {
            // Returns a new list built under the lock, so callers can enumerate it while the loops
            // keep changing the queue; items without a LocalApp are left out.
            lock (_lock)
            {
                return _installItems
                    .Where(x => x.LocalApp != null)
                    .Select(x => x.LocalApp!)
                    .ToList();
            }
        }

        /// <summary>
        /// Lists apps that are idle in either waiting stage. A downloading item drops out of the
        /// list and reappears once its download finishes and it waits to install; paused, running
        /// and failed items are excluded.
        /// </summary>
        public List<IxtelinLocalApp> GetWaitingApps()
        {
            lock (_lock)
            {
                return _installItems
                    .Where(p => IsWaitingForInstall(p.InstallStatus) && p.LocalApp != null)
                    .Select(x => x.LocalApp!)
                    .ToList();
            }
        }

        /// <summary>
        /// Queues the app or revives its existing entry, then starts the download loop without
        /// awaiting it. The returned task is already complete, so download or install failures show
        /// up only through status events and InstallerErrorCode, not as exceptions from this call.
        /// </summary>
        public Task Install(IxtelinServerApp serverApp, bool isForUpdate, InstallOverrideTypes overrideType, bool isSilent = false)
        {
            string appInternalName = serverApp.AppInternalName;

            // Checked before the queue is touched, so an app without a version never gets an item.
            if (serverApp.GetVersion() == null)
            {
                throw new ApplicationException($"Failed to retrieve the version of the app {appInternalName}.");
            }

            // These outcomes are recorded under the lock, and the events they select are raised
            // after it is released.
            AppInstallItem? installItem = null;
            bool isAddToQueue = false;
            bool isStatusChanged = false;

            lock (_lock)
            {
                // An existing entry decides the outcome by its status. Active or ready entries
                // stay as they are. Failed or paused ones go back to waiting for download.
                // Transitional, uninstall and any other statuses throw.
                installItem = _installItems.Find(x => x.AppIneternalName == appInternalName);

                if (installItem != null)
                {
                    InstallStatus installStatus = installItem.InstallStatus;

                    if (installStatus.IsWaitForDownload() || installStatus.IsDownloading() || installStatus.IsWaitForInstall() || installStatus.IsInstalling())
                    {
                        // do nothing
                    }
                    else if (installStatus.IsReadyToLaunch())
                    {
                        // nothing to do since it is already installed
                    }
                    else if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                    {
                        // A retry restarts from the download stage even after an install failure;
                        // DownloadApp reuses a cached installer whose hash still matches, so
                        // usually only the installer runs again.
                        installItem.InstallStatus = installStatus.ToWaitForDownload();
                        isStatusChanged = true;
                        _logger.LogInformation($"Retry the download for the app {appInternalName}.");
                    }
                    else if (installStatus.IsPaused())
                    {
                        // Pausing a running download called TryCancel on this item, so the token
                        // is reset before the item goes back to the download loop.
                        installItem.InstallStatus = installStatus.ToWaitForDownload();
                        installItem.ResetCancelToken();
                        isStatusChanged = true;
                        _logger.LogInformation($"Resume the download for the app {appInternalName}.");
                    }
                    else if (installStatus.IsCancelling() || installStatus.IsPausing())
                    {
                        // Pausing and Cancelling last until the download loop sees the interrupted
                        // download and finishes the transition; until then the caller gets this
                        // exception.
                        throw new ApplicationException($"The app {appInternalName} is busy on {installStatus}.");
                    }
                    else if (installStatus.IsWaitForUninstall() || installStatus.IsUninstalling())
                    {
                        throw new ApplicationException($"The app {appInternalName} is in the uninstallation stage, status:{installStatus}.");
                    }
                    else
                    {
                        throw new ApplicationException($"The app {appInternalName} is in the error status, status:{installStatus}.");
                    }
                }
                else
                {
                    // If CreateLocalApp returns null, nothing is queued and no event fires, but
                    // the download loop is still started below.
                    IxtelinLocalApp? localApp = serverApp.CreateLocalApp();

                    if (localApp != null)
                    {
                        // GetWaitForDownload(isForUpdate) picks the install or update form of the
                        // waiting status; the later transitions in the loops are applied to this
                        // value.
                        localApp.InstallStatus = InstallStatusExtensions.GetWaitForDownload(isForUpdate);
                        installItem = new AppInstallItem(serverApp, localApp, overrideType);
                        _installItems.Add(installItem);
                        isAddToQueue = true;
                        isStatusChanged = true;
                        _logger.LogInformation($"Add the app {appInternalName} to the installation queue.");
                    }
                }
            }

            // InstallingAppAdded fires before the status event, so listeners learn about the app
            // before they see its status.
            if (installItem != null)
            {
                if (isAddToQueue)
                {
                    InstallingAppAdded?.Invoke(this, new InstallingAppAddedArgs(installItem.LocalApp));
                }

                if (isStatusChanged)
                {
                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(installItem.LocalApp, installItem.OverrideType));
                }
            }

            // ConfigureAwait does not wait here. If a loop is already running, this call returns
            // at the Interlocked check. The running loop then finds the new item on its next Find.
            // If instead it has cleared the flag under the lock before the item was added, this
            // call starts a new loop.
            ProcessDownload().ConfigureAwait(false);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Queues an uninstall, creating an entry if the app is not queued, then awaits the
        /// install/uninstall loop. If another loop instance is running, the await returns at once
        /// and that loop handles the item.
        /// </summary>
        public async Task Uninstall(IxtelinServerApp serverApp, IxtelinLocalApp ixtelinLocalApp, bool isSilent = false)
        {
            AppInstallItem? installItem = null;
            bool statusChanged = false;
            bool isAddToQueue = false;

            lock (_lock)
            {
                string appInternalName = ixtelinLocalApp.InternalName;

                installItem = _installItems.Find(x => x.AppIneternalName == appInternalName);

                // An installed app that is not in the queue gets a fresh item with override type
                // None, only to carry the uninstall through the loop.
                if (installItem == null)
                {
                    installItem = new AppInstallItem(serverApp, ixtelinLocalApp, InstallOverrideTypes.None);
                    _installItems.Add(installItem);
                    isAddToQueue = true;

                    _logger.LogInformation($"Add the app {appInternalName} to the installation queue for uninstall.");
                }

                InstallStatus installStatus = installItem.InstallStatus;

                // An app already waiting for or running its uninstall is accepted without change,
                // so a repeated call does nothing; any other status that IsCanUninstall rejects
                // throws.
                if (installStatus.IsCanUninstall())
                {
                    // ProcessInstallAndUninstall picks items in this status and runs UninstallApp
                    // for them.
                    installItem.InstallStatus = InstallStatus.WaitingForUninstall;
                    statusChanged = true;

                    _logger.LogInformation($"Set the status of the app {appInternalName} to WaitForUninstall.");
                }
                else if (!installStatus.IsWaitForUninstall() && !installStatus.IsUninstalling())
                {
                    throw new ApplicationException($"The app {appInternalName} cannot be uninstalled because it is busy, status:{installStatus}.");
                }
            }

            if (installItem != null)
            {
                if (isAddToQueue)
                {
                    InstallingAppAdded?.Invoke(this, new InstallingAppAddedArgs(installItem.LocalApp));
                }

                if (statusChanged)
                {
                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(installItem.LocalApp, installItem.OverrideType));
                }
            }

            await ProcessInstallAndUninstall();
        }

        /// <summary>
        /// Unknown names throw. Only waiting and downloading items change; any other status returns
        /// without a change or an event.
        /// </summary>
        public void Pause(string name)
        {
            AppInstallItem? item = null;
            bool isStatusChanged = false;

            lock (_lock)
            {
                item = _installItems.Find(x => x.AppIneternalName == name);

                if (item == null)
                {
                    throw new ApplicationException($"The app {name} was not found.");
                }

                InstallStatus installStatus = item.InstallStatus;

                // Items that are not running go straight to Paused, including ones waiting to
                // install; Resume later sends them back through the download stage.
                if (installStatus.IsWaitForDownload() || installStatus.IsWaitForInstall())
                {
                    item.InstallStatus = installStatus.ToPaused();
                    isStatusChanged = true;
                    _logger.LogInformation($"Set the status of the app {name} to Paused.");
                }
                else if (installStatus.IsDownloading())
                {
                    // A running download can't stop at once, so the item goes to Pausing and its
                    // token is cancelled; ProcessDownload turns Pausing into Paused when
                    // DownloadApp returns.
                    item.InstallStatus = installStatus.ToPausing();
                    item.TryCancel();
                    isStatusChanged = true;
                    _logger.LogInformation($"Set the status of the app {name} to Pausing.");
                }
            }

            if (item != null)
            {
                if (isStatusChanged)
                {
                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));
                }
            }
        }

        /// <summary>
        /// Restarts paused or failed items from the download stage. Other statuses are left as they
        /// are, but the download loop is started anyway; when nothing waits for download, it finds
        /// no item and exits.
        /// </summary>
        public void Resume(string name)
        {
            AppInstallItem? item = null;
            bool isStatusChanged = false;

            lock (_lock)
            {
                item = _installItems.Find(x => x.AppIneternalName == name);

                if (item == null)
                {
                    throw new ApplicationException($"The app {name} was not found.");
                }

                InstallStatus installStatus = item.InstallStatus;

                if (installStatus.IsPaused())
                {
                    item.InstallStatus = installStatus.ToWaitForDownload();
                    isStatusChanged = true;
                    item.ResetCancelToken();
                    _logger.LogInformation($"Resume the paused app {name}.");
                }
                else if (installStatus.IsDownloadFailed() || installStatus.IsInstallFailed())
                {
                    item.InstallStatus = installStatus.ToWaitForDownload();
                    isStatusChanged = true;
                    _logger.LogInformation($"Resume the failed app {name}.");
                }
            }

            if (item != null)
            {
                if (isStatusChanged)
                {
                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));
                }
            }

            // Not awaited; the loop continues on its own.
            ProcessDownload();
        }

        /// <summary>
        /// Cancel on an unknown name does nothing, whereas Pause and Resume throw. Items that are
        /// not running are removed at once. A running download is only marked Cancelling, and
        /// ProcessDownload removes it later. Installing, uninstalling and other statuses are not
        /// changed.
        /// </summary>
        public void Cancel(string name)
        {
            AppInstallItem? item = null;
            bool isItemRemoved = false;
            bool isStatusChanged = false;

            lock (_lock)
            {
                item = _installItems.FirstOrDefault(x => x.AppIneternalName == name);

                if (item != null)
                {
                    InstallStatus installStatus = item.InstallStatus;

                    if (installStatus.IsWaitForDownload() ||
                        installStatus.IsDownloadFailed() ||
                        installStatus.IsWaitForInstall() ||
                        installStatus.IsWaitForUninstall() ||
                        installStatus.IsInstallFailed() ||
                        installStatus.IsPaused())
                    {
                        // The status is set to Cancelled before Dispose and removal, so the status
                        // event raised below carries the final state even though the item has left
                        // the queue.
                        item.InstallStatus = installStatus.ToCancelled();
                        item.Dispose();
                        _installItems.Remove(item);
                        isItemRemoved = true;
                        isStatusChanged = true;
                        _logger.LogInformation($"Remove the app {name} from the installation queue.");
                    }
                    else if (installStatus.IsDownloading())
                    {
                        item.InstallStatus = installStatus.ToCancelling();
                        item.TryCancel();
                        isStatusChanged = true;
                        _logger.LogInformation($"Set the status of the app {name} to Cancelling.");
                    }
                }
            }

            if (item != null)
            {
                // Here InstallingAppRemoved fires before the status event, the reverse of the
                // order used in the processing loops.
                if (isItemRemoved && item.LocalApp != null)
                {
                    InstallingAppRemoved?.Invoke(this, new InstallingAppRemovedArgs(item.LocalApp));
                }

                if (isStatusChanged)
                {
                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));
                }
            }
        }

        /// <summary>
        /// Check for Synapse 3 installation
        /// The Version of the major installation is 3
        /// </summary>
        /// <returns></returns>
        public bool CheckIfSynapse3Installed()
        {
            try
            {
                // Reads a version string from the native registry key first, then from the
                // WOW6432Node key used for 32-bit entries. The result is true only when the string
                // parses and its major component is 3.
                string valueName = "ProductVersion";
                string keyIxtelinSynapse = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtelin\Synapse3\IxtelinSynapse";
                string keyIxtelinSynapseWow64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Ixtelin\Synapse3\IxtelinSynapse";

                // Registry.GetValue returns null when the key is missing and the given default (an
                // empty string) when the value is missing. A non-string value also becomes null
                // through 'as'. All of these fall through to the second key.
                string? versionString = Registry.GetValue(keyIxtelinSynapse, valueName, string.Empty) as string;

                if (string.IsNullOrEmpty(versionString))
                {
                    versionString = Registry.GetValue(keyIxtelinSynapseWow64, valueName, string.Empty) as string;
                }

                if (string.IsNullOrEmpty(versionString))
                {
                    return false;
                }

                // Version parsing throws for text with a single component such as '3' or with
                // non-numeric parts; the catch below turns that into false.
                var version = new Version(versionString);

                if (version.Major == 3)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any registry error or parse failure ends as false, so callers can't tell 'not
                // installed' from 'could not check'.
                _logger.LogError("CheckIfSynapse3Installed exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Check for Synapse 4 Beta installation
        /// The Version of the major installation is 4
        /// </summary>
        /// <returns></returns>
        public bool CheckIfSynapse4BetaInstalled()
        {
            try
            {
                // Same lookup pattern as the check above, but it reads DisplayVersion from two
                // uninstall entries under WOW6432Node and is true only for major version 4. For
                // example, '4.0.1' gives true and '3.9' gives false.
                string valueName = "DisplayVersion";
                string keyIxtelinSynapse = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Ixtelin Synapse Beta";
                string keyIxtelinChroma = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Ixtelin Chroma Beta";

                string? versionString = Registry.GetValue(keyIxtelinSynapse, valueName, string.Empty) as string;

                if (string.IsNullOrEmpty(versionString))
                {
                    versionString = Registry.GetValue(keyIxtelinChroma, valueName, string.Empty) as string;
                }

                if (string.IsNullOrEmpty(versionString))
                {
                    return false;
                }

                var version = new Version(versionString);

                if (version.Major == 4)
                {
                    _logger.LogError($"CheckIfSynapse4BetaInstalled is: {true}");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError("CheckIfSynapse4BetaInstalled exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Counts both the download-waiting and the install-waiting statuses, in their install and
        /// update forms, as waiting.
        /// </summary>
        private static bool IsWaitingForInstall(InstallStatus installStatus)
        {
            return installStatus switch
            {
                // for install
                InstallStatus.WaitingForInstall or
                // for update
                InstallStatus.WaitingForUpdate or
                // for download for install
                InstallStatus.WaitingForDownloadForInstall or
                // for download for update
                InstallStatus.WaitingForDownloadForUpdate => true,
                _ => false,
            };
        }

        /// <summary>
        /// Downloads one item at a time until no item waits for download. Each round takes the
        /// first waiting item under the lock and marks it Downloading. It downloads outside the
        /// lock. Back under the lock, it picks the next status from the result and from any Pause
        /// or Cancel that arrived in the meantime.
        /// </summary>
        private async Task ProcessDownload()
        {
            // Use locking here to ensure that only one thread is processing downloads at the same time
            // and to ensure that no duplicate files are downloaded.
            if (Interlocked.CompareExchange(ref _isProcessingDownload, 1, 0) != 0)
            {
                return;
            }

            // Try to enter the semaphore and wait for 0 milliseconds. 
            // Returns true if there is room to add, false otherwise.
            if (!await _downloadSemaphore.WaitAsync(0))
            {
                // If the semaphore's current count is 0, the current process is waiting.
                IsAnotherProcessDownloading = true;

                // Blocks until the current holder releases the semaphore; the flag set above is
                // true only for this wait.
                await _downloadSemaphore.WaitAsync();

                IsAnotherProcessDownloading = false;
            }

            try
            {
                while (true)
                {
                    bool downloadResult = false;
                    Exception? downloadEx = null;

                    AppInstallItem? item = null;
                    string appInternalName;
                    InstallStatus currentStatus = InstallStatus.Undefined;

                    lock (_lock)
                    {
                        // Find returns the first item waiting for download; the round also ends if
                        // that item has no LocalApp.
                        item = _installItems.Find(x => x.InstallStatus.IsWaitForDownload());

                        if (item == null || item.LocalApp == null)
                        {
                            // Cleared under the lock, so an app queued from now on starts a new round.
                            Volatile.Write(ref _isProcessingDownload, 0);
                            break;
                        }

                        appInternalName = item.AppIneternalName;

                        // The status and error code are reset under the lock before the event, so
                        // a retried item doesn't show the previous failure's code while it
                        // downloads.
                        currentStatus = item.InstallStatus.ToDownloading();
                        item.InstallStatus = currentStatus;
                        item.InstallerErrorCode = InstallerErrorCodes.None;
                    }

                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));

                    _logger.LogInformation($"Start downloading the app {appInternalName}.");

                    try
                    {
                        await DownloadApp(item);
                        downloadResult = true;
                    }
                    catch (Exception ex)
                    {
                        // The order of checks matters. A cancellation wrapped in a System.Net
                        // exception is reported as an HTTP error. A disk-space failure is
                        // recognised only when no network or cancellation exception is in the
                        // chain. The code is set even when the item is being paused or cancelled.
                        if (ContainsNetException(ex))
                        {
                            item.InstallerErrorCode = InstallerErrorCodes.DownloadErrorHttpRequestError;
                        }
                        else if (ContainsException<OperationCanceledException>(ex)
                            || ContainsException<TaskCanceledException>(ex))
                        {
                            item.InstallerErrorCode = InstallerErrorCodes.UserCanceled;
                        }
                        else if (ContainsException<NoEnoughSpaceException>(ex))
                        {
                            item.InstallerErrorCode = InstallerErrorCodes.InstallErrorInsufficientDiskSpace;
                        }
                        else
                        {
                            item.InstallerErrorCode = InstallerErrorCodes.InstallErrorDownloadFailed;
                        }

                        downloadEx = ex;
                        downloadResult = false;
                    }

                    bool isItemRemoved = false;

                    lock (_lock)
                    {
                        // A download counts as a success only if nobody changed the status while
                        // it ran. For example, if Pause arrives while the last module completes,
                        // downloadResult is true but the status is now Pausing, so the else branch
                        // makes the item Paused. The verified file stays in the cache for a later
                        // Resume.
                        if (downloadResult && currentStatus == item.InstallStatus)
                        {
                            currentStatus = currentStatus.ToWaitForInstall();
                            item.InstallStatus = currentStatus;
                            _logger.LogInformation($"The download of the app {item.AppIneternalName} succeeded.");
                        }
                        else
                        {
                            // The stored status is read again because Pause or Cancel may have
                            // replaced the Downloading value captured above.
                            currentStatus = item.InstallStatus;

                            if (currentStatus.IsPausing())
                            {
                                item.InstallStatus = currentStatus.ToPaused();
                                _logger.LogInformation($"The download of the app {item.AppIneternalName} is paused.");
                            }
                            else if (currentStatus.IsCancelling())
                            {
                                item.InstallStatus = currentStatus.ToCancelled();
                                item.Dispose();
                                _installItems.Remove(item);
                                isItemRemoved = true;
                                _logger.LogInformation($"The download of the app {item.AppIneternalName} has been canceled, remove it from the installation queue.");
                            }
                            else
                            {
                                // Any other outcome becomes DownloadFailed; the item stays queued,
                                // and Install or Resume can send it back to waiting for download.
                                item.InstallStatus = currentStatus.ToDownloadFailed();
                                _logger.LogWarning(downloadEx, $"The download of the app {item.AppIneternalName} failed.");
                            }
                        }
                    }

                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));

                    if (isItemRemoved)
                    {
                        InstallingAppRemoved?.Invoke(this, new InstallingAppRemovedArgs(item.LocalApp));
                    }

                    // Starts the install loop without awaiting it, so the next download can begin
                    // while this app installs; if that loop is already running, it finds this item
                    // on a later round.
                    if (currentStatus.IsWaitForInstall())
                    {
                        // A task for installation has been queued, and we can attempt to launch it.
                        ProcessInstallAndUninstall();
                    }
                }
            }
            finally
            {
                // Exit the lock (semaphore) and let other processes to pick it
                _downloadSemaphore.Release(1);
                // Exit the processing
                Volatile.Write(ref _isProcessingDownload, 0);
            }
        }

        /// <summary>
        /// Runs installs and uninstalls one at a time until no item waits for either. Each round
        /// marks the first waiting item Installing or Uninstalling under the lock and runs
        /// InstallApp or UninstallApp outside it. It then settles the final status under the lock,
        /// and only after that updates InstalledRegistry and raises the installed or uninstalled
        /// event.
        /// </summary>
        private async Task ProcessInstallAndUninstall()
        {
            // Use locking here to ensure that only one thread is processing installation at the same time.
            if (Interlocked.CompareExchange(ref _isProcessingInstallAndUninstall, 1, 0) != 0)
            {
                return;
            }

            // Try to enter the semaphore and wait for 0 millisecond. 
            // Returns true if there is room to add, false otherwise.
            if (!await _installAndUninstallSemaphore.WaitAsync(0))
            {
                // If the semaphore's current count is 0, the current process is waiting.
                IsAnotherProcessInstalling = true;

                // IsAnotherProcessInstalling is set for this wait even when the queued work is an
                // uninstall.
                await _installAndUninstallSemaphore.WaitAsync();

                IsAnotherProcessInstalling = false;
            }

            try
            {
                // We always use the latest status info for each loop.
                while (true)
                {
                    bool isInstallTask = true;
                    bool result = false;
                    Exception? resultEx = null;

                    AppInstallItem? item = null;
                    InstallStatus currentStatus;

                    lock (_lock)
                    {
                        // Install and uninstall requests share one queue order: whichever waiting
                        // item comes first in the list runs next.
                        item = _installItems.Find(x => x.InstallStatus.IsWaitForInstall() || x.InstallStatus.IsWaitForUninstall());

                        if (item == null)
                        {
                            // Cleared under the lock, so an app queued from now on starts a new round.
                            Volatile.Write(ref _isProcessingInstallAndUninstall, 0);
                            break;
                        }

                        isInstallTask = item.InstallStatus.IsWaitForInstall();
                        // An uninstall always takes the plain Uninstalling status, while an
                        // install derives its running status from the waiting status through
                        // ToInstalling.
                        currentStatus = isInstallTask ? item.InstallStatus.ToInstalling() : InstallStatus.Uninstalling;

                        item.InstallStatus = currentStatus;
                        item.InstallerErrorCode = InstallerErrorCodes.None;
                    }

                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));

                    try
                    {
                        if (isInstallTask)
                        {
                            await InstallApp(item);
                        }
                        else
                        {
                            await UninstallApp(item);
                        }

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        resultEx = ex;

                        // Keeps a specific code that InstallApp or UninstallApp set before
                        // throwing, such as one parsed from the installer's exit code; only when
                        // none was set does it fall back to the generic code.
                        if (item.InstallerErrorCode == InstallerErrorCodes.None)
                        {
                            item.InstallerErrorCode = isInstallTask ? InstallerErrorCodes.InstallErrorGeneric : InstallerErrorCodes.UnInstallErrorGeneric;
                        }
                    }

                    bool isItemRemoved = false;
                    bool isItemAddedToRegistry = false;
                    bool isItemRemovedFromRegistry = false;

                    lock (_lock)
                    {
                        if (isInstallTask)
                        {
                            // A successful install leaves the queue; a failed one stays as
                            // InstallFailed, so Install or Resume can send it back through the
                            // download stage.
                            if (result)
                            {
                                item.InstallStatus = currentStatus.ToReadyToLaunch();
                                item.Dispose();
                                _installItems.Remove(item);
                                isItemRemoved = true;
                                isItemAddedToRegistry = true;
                                _logger.LogInformation($"The installation or update of the app {item.AppIneternalName} succeeded, remove it from the installation queue.");
                            }
                            else
                            {
                                item.InstallStatus = currentStatus.ToInstallFailed();
                                _logger.LogWarning(resultEx, $"The installation or update of the app {item.AppIneternalName} failed.");
                            }
                        }
                        else
                        {
                            // Uninstall items leave the queue whatever the result; only a success
                            // removes the app from InstalledRegistry below.
                            item.Dispose();
                            _installItems.Remove(item);
                            isItemRemoved = true;

                            if (result)
                            {
                                isItemRemovedFromRegistry = true;
                                item.InstallStatus = InstallStatus.Uninstalled;
                                _logger.LogInformation($"The uninstallation of the app {item.AppIneternalName} succeeded, remove it from the installation queue.");
                            }
                            else
                            {
                                item.InstallStatus = InstallStatus.UninstallFailed;
                                _logger.LogWarning(resultEx, $"The uninstallation of the app {item.AppIneternalName} failed.");
                            }
                        }
                    }

                    AppInstallStatusChanged?.Invoke(this, new AppInstallStatusChangedArgs(item.LocalApp, item.OverrideType));

                    if (isItemRemoved && item.LocalApp != null)
                    {
                        InstallingAppRemoved?.Invoke(this, new InstallingAppRemovedArgs(item.LocalApp));
                    }

                    // Registry writes happen after the lock is released and after the status and
                    // removal events. A successful install of one member of a stable/beta pair of
                    // internal names also removes both names of the other variant from
                    // InstalledRegistry.
                    if (isItemAddedToRegistry && item.LocalApp != null)
                    {
                        _installedRegistry.AddOrUpdateApp(item.LocalApp);
                        AppInstalled?.Invoke(this, new AppInstalledArgs(item.LocalApp, item.OverrideType));
                        if (item.LocalApp.InternalName == "Anne" || item.LocalApp.InternalName == "Chroma")
                        {
                            _installedRegistry.RemoveApp("AnneBeta");
                            _installedRegistry.RemoveApp("ChromaBeta");
                        }
                        else if (item.LocalApp.InternalName == "AnneBeta" || item.LocalApp.InternalName == "ChromaBeta")
                        {
                            _installedRegistry.RemoveApp("Anne");
                            _installedRegistry.RemoveApp("Chroma");
                        }

                    }

                    if (isItemRemovedFromRegistry && item.LocalApp != null)
                    {
                        // Removes the app by AppIneternalName, the same key the queue uses.
                        _installedRegistry.RemoveApp(item.AppIneternalName);
                        AppUninstalled?.Invoke(this, new AppUninstalledArgs(item.LocalApp));
                    }
                }
            }
            finally
            {
                // Exit the lock (semaphore) and let other processes to pick it 
                _installAndUninstallSemaphore.Release();
                // Exit the processing
                Volatile.Write(ref _isProcessingInstallAndUninstall, 0);
            }
        }

        /// <summary>
        /// Works in two passes over the modules. The first only probes sizes and free disk space,
        /// and swallows every error except cancellation and insufficient space. The second
        /// downloads each module into the cache unless a cached file already passes the hash check,
        /// and throws if a fresh download fails it.
        /// </summary>
        private async Task DownloadApp(AppInstallItem appInstallItem)
        {
            CancellationToken ct = appInstallItem.CT;

            _logger.LogInformation($"Try to determine the file size before downloading.");

            foreach (AppModuleInstallItem item in appInstallItem.AppModuleInstallItems)
            {
                try
                {
                    if (item == null)
                    {
                        _logger.LogWarning("Null target intall item");
                        continue;
                    }

                    // The server Manifest needs to be updated if it has a higher version of installed module.
                    bool updateServerManifest = await UpdateAppModuleWithNewerInstalledVersion(item);
                    if (!updateServerManifest)
                    {
                        _logger.LogWarning($"The upgrade of the Server Manifest to a higher installed version failed, module:{item}");
                    }

                    long fileSize = await FileDownloader.GetFileSizeAsync(_httpClientFactory, item.DownloadURL, ct);

                    InstallProgress? progress = item.LocalAppModule?.InstallProgress;
                    if (progress != null)
                    {
                        progress.TotalDownloadBytes = fileSize;
                    }

                    // Free space is compared with each module's size on its own.
                    if (!EnvironmentVar.IsDiskSpaceEnough(fileSize))
                    {
                        appInstallItem.InstallerErrorCode = InstallerErrorCodes.InstallErrorInsufficientDiskSpace;
                        throw new NoEnoughSpaceException();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"The attempt to retrieve the download size of {item} failed.");

                    // A cancelled token means Pause or Cancel ran; rethrowing stops the whole
                    // download so ProcessDownload can finish the transition.
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogWarning("User canclled this operation");
                        throw ex;
                    }

                    // Other probe failures are only logged, so a size that can't be retrieved
                    // doesn't stop the download pass.
                    if (ex is NoEnoughSpaceException)
                    {
                        throw;
                    }
                }
            }

            foreach (AppModuleInstallItem item in appInstallItem.AppModuleInstallItems)
            {
                _logger.LogInformation($"Start downloading the module {item}.");

                // The server Manifest needs to be updated if it has a higher version of installed module.
                bool updateSucc = await UpdateAppModuleWithNewerInstalledVersion(item);
                if (!updateSucc)
                {
                    _logger.LogWarning($"The upgrade of the Server Manifest to a higher installed version failed, module:{item}");
                }

                // InstallApp later looks for the same file name in the same folder.
                string savePath = Path.Combine(_downloadCacheFolder, item.GetInstallerFileName());

                if (File.Exists(savePath))
                {
                    // A cached file is reused only if the module has server data and its hash
                    // passes; otherwise it is deleted and downloaded again. Progress is reported
                    // as complete from the file's own length, so a 52,428,800-byte file reports
                    // 52,428,800 of 52,428,800.
                    if (item.ServerAppModule != null && await CheckMD5Async(item.ServerAppModule, savePath) == null)
                    {
                        _logger.LogInformation($"The module {item} has already been downloaded.");

                        FileInfo fileInfo = new FileInfo(savePath);

                        UpdateDownloadProgress(appInstallItem, item, new FileDownloadProgressEventArgs(fileInfo.Length, fileInfo.Length));

                        continue;
                    }
                    else
                    {
                        _logger.LogWarning($"The installer file of the module {item} has a wrong MD5, delete it.");
                        File.Delete(savePath);
                    }
                }

                await FileDownloader.DownloadAsync(
                    _httpClientFactory,
                    item.DownloadURL,
                    savePath,
                    progressArgs => UpdateDownloadProgress(appInstallItem, item, progressArgs),
                    _logger,
                    ct);

                // The downloaded file is hashed again. A mismatch throws and leaves the file in
                // the cache, and the next attempt deletes it through the existing-file branch
                // above.
                if (item.ServerAppModule != null && await CheckMD5Async(item.ServerAppModule, savePath) == null)
                {
                    _logger.LogInformation($"The download of the module {item} succeeded.");
                }
                else
                {
                    throw new ApplicationException($"The AppModule is null or MD5 of the module {item} is invalid.");
                }
            }
        }

        /// <summary>
        /// Move the primary module to the end of installation for a good user experience.
        /// </summary>
        /// <param name="appInstallItem"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        private async Task InstallApp(AppInstallItem appInstallItem)
        {
            _logger.LogInformation($"Start installing or updating the app {appInstallItem.AppIneternalName}.");

            CancellationToken ct = appInstallItem.CT;

            // Works on a copy, so the reordering below doesn't change the item's own module list;
            // only the first module marked IsPrimary is moved.
            List<AppModuleInstallItem> moduleItemsToBeInstalled = new List<AppModuleInstallItem>(appInstallItem.AppModuleInstallItems);

            // Move the primary module item to the end
            AppModuleInstallItem? primaryModuleItem = moduleItemsToBeInstalled.Find(x => x.IsPrimary);
            if (primaryModuleItem != null)
            {
                moduleItemsToBeInstalled.Remove(primaryModuleItem);
                moduleItemsToBeInstalled.Add(primaryModuleItem);
            }

            foreach (var moduleItemToInstall in moduleItemsToBeInstalled)
            {
                // The installed version selects one of three paths. A newer installed module is
                // adopted and skipped unless the override is Force. An equal version is skipped
                // unless the override asks for it. Anything else runs the installer. For example,
                // with override None, installed 2.1 against target 2.0 adopts 2.1. With
                // PrimaryModule, installed 2.0 against target 2.0 reinstalls only the primary
                // module. Installed 1.9 always installs 2.0.
                IxtelinLocalAppModule? installedModuleItem = _installedRegistry.ScanModule(moduleItemToInstall.Name)?.Clone();

                // Skip installation if the installed version is higher than the target version.
                if (installedModuleItem != null)
                {
                    // Update target module item so that we can update the install record in the end.
                    if (installedModuleItem.ModuleVersion > moduleItemToInstall.CurrentVersion
                        && appInstallItem.OverrideType != InstallOverrideTypes.Force)
                    {
                        _logger.LogInformation($"There is a newer version of the module {moduleItemToInstall} that has been installed, installed: {installedModuleItem}");

                        // Update target module item 
                        moduleItemToInstall.LocalAppModule = installedModuleItem;

                        // Stays 1 when the manifest has no entry for the installed version or the
                        // size probe fails, so downloaded and total bytes are equal and the module
                        // shows as fully downloaded.
                        long totalDownloadSize = 1;

                        // The true target module item
                        IxtelinServerAppModule? newServerModule = await _manifestDownloader.TryGetServerAppModuleAsync(moduleItemToInstall.Name, installedModuleItem.ModuleVersion, false, "");

                        if (newServerModule != null)
                        {
                            // Update target module item 
                            moduleItemToInstall.ServerAppModule = newServerModule;

                            try
                            {
                                totalDownloadSize = await FileDownloader.GetFileSizeAsync(_httpClientFactory, moduleItemToInstall.DownloadURL, ct);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, $"The attempt to retrieve the download size of {newServerModule} failed.");
                            }
                        }

                        // LocalAppModule now holds the installed module adopted above, so the byte
                        // counts are written to that object.
                        InstallProgress? progress = moduleItemToInstall.LocalAppModule.InstallProgress;
                        if (progress != null)
                        {
                            progress.TotalDownloadBytes = totalDownloadSize;
                            progress.DownloadedBytes = totalDownloadSize;
                        }

                        // Reports install progress value 1 for the skipped module and waits a
                        // second before the next module.
                        UpdateInstallProgress(appInstallItem, moduleItemToInstall, 1);
                        await Task.Delay(1000);

                        _logger.LogInformation($"Delete the installation file for the lower version of {installedModuleItem}.");
                        moduleItemToInstall.TryDeleteTheOldInstallerFile(_downloadCacheFolder, installedModuleItem.ModuleVersion);

                        continue;
                    }
                    else if ((installedModuleItem.ModuleVersion == moduleItemToInstall.CurrentVersion && appInstallItem.OverrideType == InstallOverrideTypes.None)
                             || (installedModuleItem.ModuleVersion == moduleItemToInstall.CurrentVersion && appInstallItem.OverrideType == InstallOverrideTypes.PrimaryModule && !moduleItemToInstall.IsPrimary))
                    {
                        _logger.LogInformation($"There is a module with the same version as {moduleItemToInstall} already installed, and no request for override was made.");
                        UpdateInstallProgress(appInstallItem, moduleItemToInstall, 1);
                        await Task.Delay(1000);
                        continue;
                    }
                    else
                    {
                        _logger.LogInformation($"The installed {installedModuleItem} module will be overridden by {moduleItemToInstall}.");
                    }
                }
                else
                {
                    _logger.LogInformation($"The {moduleItemToInstall} module isn't installed.");
                }

                // InstallApp never downloads, so the installer must already be in the cache from
                // DownloadApp; an item that has not been through the download stage throws here.
                string installerFileName = moduleItemToInstall.GetInstallerFileName();
                string savePath = Path.Combine(_downloadCacheFolder, installerFileName);

                if (!File.Exists(savePath))
                {
                    throw new ApplicationException($"The installer for the module {moduleItemToInstall} does not exist.");
                }

                if (moduleItemToInstall.ServerAppModule == null)
                {
                    throw new ApplicationException($"moduleItemToInstall.ServerAppModule is invalid.");
                }

                // The hash is checked again right before running the file, so a cached file
                // changed since its download is not executed.
                Exception? md5CheckException = await CheckMD5Async(moduleItemToInstall.ServerAppModule, savePath);
                if (md5CheckException != null)
                {
                    _logger.LogWarning($"The MD5 of the module {moduleItemToInstall} is invalid.");
                    throw md5CheckException;
                }

                // The simulator drives progress while the installer runs, since only an exit code
                // comes back from the process. Complete or Failed ends it, and the using block
                // disposes it on every path.
                using (var progressSimulator = new InstallProgressSimulator(
                    progressValue => UpdateInstallProgress(appInstallItem, moduleItemToInstall, progressValue)))
                {
                    try
                    {
                        string installArgs = GetFinalInstallArguments(moduleItemToInstall);

                        _logger.LogInformation($"Start installing the module {moduleItemToInstall}, file: {installerFileName}, args: {installArgs}.");

                        progressSimulator.Start();

                        // Process.Start and WaitForExit block, so they run on a thread-pool
                        // thread; the await resumes once the installer exits, and only its exit
                        // code is used.
                        int exitCode = await Task.Run(() =>
                        {
                            var processStartInfo = new ProcessStartInfo(savePath, installArgs)
                            {
                                // the work directory is useful for ForgedAlliances installer
                                WorkingDirectory = _downloadCacheFolder,
                            };

                            using (var process = Process.Start(processStartInfo))
                            {
                                process.WaitForExit();
                                return process.ExitCode;
                            }
                        });

                        // ParseInstallerErrorCode maps the exit code per module; None and
                        // RestartRequired both count as success.
                        var errorCode = moduleItemToInstall.ParseInstallerErrorCode(exitCode);

                        if (errorCode == InstallerErrorCodes.None || errorCode == InstallerErrorCodes.RestartRequired)
                        {
                            // RestartRequired persists across modules: once set on the app item, a
                            // later module's None does not overwrite it. For example, module A
                            // with InstallRequireReboot sets RestartRequired, module B maps to
                            // None, and the app still ends with RestartRequired.
                            if (moduleItemToInstall.InstallRequireReboot)
                            {
                                appInstallItem.InstallerErrorCode = InstallerErrorCodes.RestartRequired;
                            }
                            else if (appInstallItem.InstallerErrorCode != InstallerErrorCodes.RestartRequired)
                            {
                                appInstallItem.InstallerErrorCode = errorCode;
                            }

                            // In case of 100%
                            progressSimulator.Complete();

                            _logger.LogInformation($"The module {moduleItemToInstall} has been installed successfully, moduleRequireReboot:{moduleItemToInstall.InstallRequireReboot}, exitCode:{exitCode}.");
                        }
                        else
                        {
                            // The parsed code is stored before throwing, so
                            // ProcessInstallAndUninstall keeps it instead of the generic install
                            // error.
                            appInstallItem.InstallerErrorCode = errorCode;

                            throw new ApplicationException($"Installer execution failed, exit code:{exitCode}");
                        }
                    }
                    catch
                    {
                        progressSimulator.Failed();
                        throw;
                    }
                }

                _logger.LogInformation($"Delete the installation file for the lower version of {moduleItemToInstall}.");
                // Reached only after this module installed successfully; skipped modules leave
                // through the continue paths above.
                moduleItemToInstall.TryDeleteTheOldInstallerFile(_downloadCacheFolder, null);
            }
        }

        /// <summary>
        /// Runs the app's uninstaller with its stored arguments and judges the exit code with the
        /// primary module's parser.
        /// </summary>
        private async Task UninstallApp(AppInstallItem appInstallItem)
        {
            if (appInstallItem == null)
            {
                throw new ApplicationException("appInstallItem is null, cannot uninstall");
            }

            _logger.LogInformation($"Start uninstalling the app {appInstallItem.AppIneternalName}.");

            string? uninstallerPath = appInstallItem.UninstallerPath;

            // A missing path or file throws before any process or progress starts, and
            // ProcessInstallAndUninstall records it as UninstallFailed with the generic uninstall
            // code.
            if (string.IsNullOrEmpty(uninstallerPath))
            {
                throw new ApplicationException($"UninstallerPath is empty.");
            }

            if (!File.Exists(uninstallerPath))
            {
                throw new ApplicationException($"The uninstaller does not exists, path: " + uninstallerPath);
            }

            _logger.LogInformation("Start uninstaller " + uninstallerPath + " " + appInstallItem.UninstallArguments);

            // Use an InstallProgressSimulator to simulate the uninstalling progress.
            using (var progressSimulator = new InstallProgressSimulator(
                progressValue => UpdateUninstallProgress(appInstallItem, progressValue)))
            {
                try
                {
                    progressSimulator.Start();

                    int exitCode = await Task.Run(() =>
                    {
                        // The uninstaller runs from its own folder, whereas installers run from
                        // the download cache.
                        var processStartInfo = new ProcessStartInfo(uninstallerPath, appInstallItem.UninstallArguments)
                        {
                            WorkingDirectory = Path.GetDirectoryName(uninstallerPath),
                        };

                        using (var process = Process.Start(processStartInfo))
                        {
                            process.WaitForExit();
                            return process.ExitCode;
                        }
                    });

                    InstallerErrorCodes errorCode = InstallerErrorCodes.None;

                    // Without a primary module item, errorCode stays None, so every exit code
                    // counts as success.
                    AppModuleInstallItem? primaryModuleInstallItem = appInstallItem.PrimaryModuleInstallItem;

                    if (primaryModuleInstallItem != null)
                    {
                        errorCode = primaryModuleInstallItem.ParseInstallerErrorCode(exitCode);
                    }

                    // RestartRequired counts as success and is stored on the item as the uninstall
                    // result.
                    if (errorCode == InstallerErrorCodes.None || errorCode == InstallerErrorCodes.RestartRequired)
                    {
                        appInstallItem.InstallerErrorCode = errorCode;

                        // In case of 100%
                        progressSimulator.Complete();

                        _logger.LogInformation($"The app {appInstallItem.AppIneternalName} has been uninstalled successfully, exitCode:{exitCode}.");
                    }
                    else
                    {
                        appInstallItem.InstallerErrorCode = errorCode;

                        throw new ApplicationException($"Uninstall failed: {exitCode}");
                    }
                }
                catch
                {
                    progressSimulator.Failed();
                    throw;
                }
            }
        }

        /// <summary>
        /// Called from FileDownloader's progress callback and from the cache-hit path, outside
        /// _lock. It writes the module's byte counts, recomputes the app total and raises
        /// AppInstallProgressChanged.
        /// </summary>
        private void UpdateDownloadProgress(AppInstallItem appItem, AppModuleInstallItem item, FileDownloadProgressEventArgs progressArgs)
        {
            if (appItem == null || appItem.LocalApp == null)
            {
                return;
            }

            /// There is a case where there will be an exception on progress updating when we uninstall a newer version 
            /// and install an older version for overriding.
            InstallProgress? progress = item.LocalAppModule?.InstallProgress;
            if (progress != null)
            {
                progress.TotalDownloadBytes = progressArgs.TotalSize;
                progress.DownloadedBytes = progressArgs.DownloadedSize;
            }

            appItem.CalculateTotalInstallProgress();

            AppInstallProgressChanged?.Invoke(this, new AppInstallProgressChangedArgs(appItem.LocalApp));
        }

        /// <summary>
        /// Stores the given value as the module's install percentage (the skip paths pass 1), then
        /// recomputes the app total and raises the progress event.
        /// </summary>
        private void UpdateInstallProgress(AppInstallItem appItem, AppModuleInstallItem item, double value)
        {
            if (appItem == null || appItem.LocalApp == null)
            {
                return;
            }

            InstallProgress? progress = item.LocalAppModule?.InstallProgress;
            if (progress != null)
            {
                progress.InstallProgressPercentage = value;
            }

            appItem.CalculateTotalInstallProgress();

            AppInstallProgressChanged?.Invoke(this, new AppInstallProgressChangedArgs(appItem.LocalApp));
        }

        /// <summary>
        /// Uninstall progress is kept on the app's own InstallProgress rather than per module, and
        /// no total is recalculated.
        /// </summary>
        private void UpdateUninstallProgress(AppInstallItem appItem, double value)
        {
            if (appItem == null || appItem.LocalApp == null)
            {
                return;
            }

            InstallProgress? progress = appItem.LocalApp.InstallProgress;
            if (progress != null)
            {
                progress.UninstallProgressPercentage = value;
            }

            AppInstallProgressChanged?.Invoke(this, new AppInstallProgressChangedArgs(appItem.LocalApp));
        }

        /// <summary>
        /// Parse installArguments of AppModuleInstallItem to return installArgs
        /// Replace "%INSTALL_LOCATION%" with Config.IxtelinAppInstallPath and the program files placeholders with the matching folders
        /// </summary>
        private string GetFinalInstallArguments(AppModuleInstallItem item)
        {
            // Install-location arguments take precedence over the plain install arguments whenever
            // they are non-empty.
            string args = !string.IsNullOrEmpty(item.InstallLocationArguments) ? item.InstallLocationArguments : item.InstallArguments;

            string installArgs = string.Empty;

            // Placeholders are tested in this order with case-sensitive search, and only the first
            // matching family is replaced. For example, '/D=%PROGRAM_FILES_64%\App' becomes '/D='
            // plus the Program Files path plus '\App'. A string holding both %INSTALL_LOCATION%
            // and %PROGRAM_FILES_64% has only the first replaced, with the configured app install
            // path.
            if (!string.IsNullOrWhiteSpace(args))
            {
                if (args.Contains("%INSTALL_LOCATION%"))
                {
                    installArgs = args.Replace("%INSTALL_LOCATION%", Config.IxtelinAppInstallPath);
                }
                else if (args.Contains("%PROGRAM_FILES_64%"))
                {
                    installArgs = args.Replace("%PROGRAM_FILES_64%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                }
                else if (args.Contains("%PROGRAM_FILES_32%"))
                {
                    installArgs = args.Replace("%PROGRAM_FILES_32%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                }
                else if (args.Contains("PROGRAM_FILES"))
                {
                    installArgs = args.Replace("%PROGRAM_FILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                }
                else if (args.Contains("programfiles(x86)"))
                {
                    installArgs = args.Replace("%programfiles(x86)%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                }
                else if (args.Contains("programfiles"))
                {
                    installArgs = args.Replace("%programfiles%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                }
                else
                {
                    installArgs = args;
                }
            }

            // A blank result falls back to InstallArguments as is, without placeholder
            // replacement. For example, InstallLocationArguments of ' ' is non-empty, so it is
            // chosen above, skipped as whitespace, and then replaced here.
            if (string.IsNullOrWhiteSpace(installArgs))
            {
                installArgs = item.InstallArguments;
            }

            return installArgs;
        }

        /// <summary>
        /// The upgrade of the Server Manifest to a higher installed version failed.
        /// Two possible reasons:
        /// - Unexpected higher installed version.
        /// - A higher installed version is not active. For example, 3.1 is active while 3.1.1 is installed and not activea
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private async Task<bool> UpdateAppModuleWithNewerInstalledVersion(AppModuleInstallItem item)
        {
            string moduleInternalName = item.Name;

            // Returns true when nothing needs to change (no installed module, or one that is not
            // newer) and when the swap succeeds; false only when a newer version is installed but
            // the manifest has no entry for it.
            IxtelinLocalAppModule? installedModule = _installedRegistry.ScanModule(moduleInternalName)?.Clone();

            if (installedModule != null && installedModule.ModuleVersion > item.CurrentVersion)
            {
                IxtelinServerAppModule? serverAppModule = await _manifestDownloader.TryGetServerAppModuleAsync(moduleInternalName, installedModule.ModuleVersion, false, "");

                if (serverAppModule != null)
                {
                    // The description is taken before the swap, so the log line shows both the old
                    // and the new module.
                    string itemDesc = item.ToString();

                    item.ServerAppModule = serverAppModule;
                    item.LocalAppModule = installedModule;

                    _logger.LogInformation($"Update the app module {itemDesc} to the intalled version {item}.");
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the failure instead of throwing, and null means the file is accepted. SHA-256 is
        /// used when the module has that checksum, otherwise MD5; with neither, the file is
        /// accepted unchecked. A file read error is returned as the exception too.
        /// </summary>
        private static async Task<Exception?> CheckMD5Async(IxtelinServerAppModule module, string savePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(module.DownloadFileCheckSumSHA256))
                {
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream stream = File.OpenRead(savePath))
                    {
                        string shaValue = await Task.Run(() =>
                        {
                            byte[] data = sha.ComputeHash(stream);
                            // BitConverter yields text such as 'AB-CD-01'; removing the dashes
                            // gives 'ABCD01', which is compared with the manifest value ignoring
                            // case.
                            return BitConverter.ToString(data).Replace("-", string.Empty);
                        });

                        if (!shaValue.Equals(module.DownloadFileCheckSumSHA256, StringComparison.OrdinalIgnoreCase))
                        {
                            return new ApplicationException($"MD5 check failed. Current hash: {shaValue}, target hash: {module.DownloadFileCheckSumSHA256}.");
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(module.DownloadFileCheckSum))
                {
                    using (MD5 md5 = MD5.Create())
                    using (FileStream stream = File.OpenRead(savePath))
                    {
                        string md5Value = await Task.Run(() =>
                        {
                            byte[] data = md5.ComputeHash(stream);
                            return BitConverter.ToString(data).Replace("-", string.Empty);
                        });

                        if (!md5Value.Equals(module.DownloadFileCheckSum, StringComparison.OrdinalIgnoreCase))
                        {
                            return new ApplicationException($"MD5 check failed. Current hash: {md5Value}, target hash: {module.DownloadFileCheckSum}.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex;
            }

            return null;
        }

        /// <summary>
        /// Searches the exception, its InnerException chain, and, recursively, every inner
        /// exception of any AggregateException met on the way. For example, an AggregateException
        /// wrapping an HttpRequestException that wraps a SocketException finds the SocketException
        /// through the aggregate branch.
        /// </summary>
        private static bool ContainsException<T>(Exception ex) where T : Exception
        {
            Exception? tmpEx = ex;

            while (tmpEx != null)
            {
                if (tmpEx is T)
                {
                    return true;
                }

                if (tmpEx is AggregateException aggEx)
                {
                    foreach (Exception e in aggEx.InnerExceptions)
                    {
                        if (ContainsException<T>(e))
                        {
                            return true;
                        }
                    }
                }

                tmpEx = tmpEx.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Same walk as ContainsException, but it matches on the type's namespace: any exception
        /// whose full type name starts with 'System.Net.', such as
        /// System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException, counts as a
        /// network error.
        /// </summary>
        private static bool ContainsNetException(Exception ex)
        {
            Exception? tmpEx = ex;

            while (tmpEx != null)
            {
                string? name = tmpEx.GetType().FullName;
                if (name != null && name.StartsWith("System.Net."))
                {
                    return true;
                }

                if (tmpEx is AggregateException aggEx)
                {
                    foreach (Exception e in aggEx.InnerExceptions)
                    {
                        if (ContainsNetException(e))
                        {
                            return true;
                        }
                    }
                }

                tmpEx = tmpEx.InnerException;
            }

            return false;
        }
    }
}
