/*
 * Drives an install page for one server-side app. Assigning ServerApp looks up the hub's matching
 * installed and installing entries, and nearly every display flag, message and button state is
 * then computed from those three objects. Commands call into the installer hub to install, update,
 * pause, cancel, resume or launch, open links, and send analytics events through BigDataHelper.
 * OnActivated subscribes to hub events that replace or refresh the cached entries, and
 * OnDeactivated removes the same handlers. Every refresh goes through OnAllPropertyChanged, which
 * raises a blanket property change and re-evaluates the commands on the WPF dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using DalveLio.Core.Install;
using DalveLio.Core.Models;
using DalveLio.UI.Model;
using DalveLio.Hub;
using DalveLio.UI.Error;
using DalveLio.UI.Language.Service;
using DalveLio.UI.Navigation;
using DalveLio.UI.View;
using DalveLio.UI.View.Controls;
using DalveLio.UI.View.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using DalveLio.Core.Common;
using Microsoft.Extensions.Logging;

namespace DalveLio.UI.ViewModel
{
    /// <summary>
    /// Holds no list of apps: it tracks one ServerApp plus the hub's installed and installing
    /// entries for the same internal name, and derives the whole page state from them on each
    /// property read.
    /// </summary>
    public class InstallPageSelectedAppViewModel : ObservableRecipient
    {
        #region nonpublic var
        /// <summary>
        /// Source of installed and installing app lists, install operations and the change events
        /// subscribed in OnActivated.
        /// </summary>
        private readonly IInstallerHub _installerHub;
        private readonly ILogger _logger;

        /// <summary>
        /// Installed entry whose InternalName equals the server app's; null means not installed.
        /// The ServerApp setter and the InstalledApp* event handlers replace it.
        /// </summary>
        private IxtelinLocalApp _installedApp;
        /// <summary>
        /// Active install job for the server app; null means no job. It drives every cancel,
        /// resume, retry, progress and state property, and the InstallingApp* handlers replace or
        /// clear it.
        /// </summary>
        private IxtelinLocalApp _installingApp;

        /// <summary>
        /// Shows the confirmation and cross-promotion popups awaited by Install, Update and
        /// ShowCrossPromotion.
        /// </summary>
        private IPopupService popupService;
        private KinesisBigDataClient kinesisBigDataClient;
        /// <summary>
        /// Supplies the startup app name, the offline and uninstall flags, and the culture.
        /// Analytics compare against it to choose between None and Passive promote methods.
        /// </summary>
        private StartupOption startupOptions;


        #endregion

        public InstallPageSelectedAppViewModel(IInstallerHub installerHub,
            ILogger logger,
            IPopupService popupService,
            KinesisBigDataClient kinesisBigDataClient,
            StartupOption startupOptions)
        {

            _installerHub = installerHub;
            _logger = logger;
            this.popupService = popupService;
            this.kinesisBigDataClient = kinesisBigDataClient;
            this.startupOptions = startupOptions;

            // Install and Update are enabled only while ServerApp is set. TryCancel and Cancel
            // share CanCancelCommand. The remaining commands have no CanExecute, so they stay
            // enabled.
            LearnMoreCommand = new AsyncRelayCommand<string>(LearnMore);
            InstallCommand = new RelayCommand(Install, CanInstall);
            UpdateCommand = new RelayCommand(Update, CanUpdate);
            TryCancelCommand = new RelayCommand(TryCancel, CanCancelCommand);
            // Both cancel commands use CanCancelCommand, so neither can run while the job is in
            // its installing phase.
            CancelCommand = new RelayCommand(Cancel, CanCancelCommand);
            ResumeCommand = new RelayCommand(Resume);
            LaunchCommand = new RelayCommand(Launch);
            StartFacebookCommand = new RelayCommand(StartFacebook);
            StartInstagramCommand = new RelayCommand(StartInstagram);
            StartThreadsCommand = new RelayCommand(StartThreads);
            StartYoutubeCommand = new RelayCommand(StartYoutube);
            StartTiktokCommand = new RelayCommand(StartTiktok);
            StartTwitchCommand = new RelayCommand(StartTwitch);
            StartDiscordCommand = new RelayCommand(StartDiscord);
            StartInsiderCommand = new RelayCommand(StartInsider);
            StartXCommand = new RelayCommand(StartX);
        }

        /// <summary>
        /// Promotion chosen by the most recent ShowCrossPromotion call. That method resets it to
        /// null at the start of each call.
        /// </summary>
        private IxtelinServerAppPromotionMaterial promoteAppMaterial;

        #region Public Properties

        private IxtelinServerApp _serverApp;
        /// <summary>
        /// The page's subject. Changing it resets the two cached hub entries, so assign it before
        /// relying on any derived property.
        /// </summary>
        public IxtelinServerApp ServerApp
        {
            get
            {
                return _serverApp;
            }
            set
            {
                // Reference inequality only: assigning the same object again does not re-query the
                // hub or raise notifications.
                if (_serverApp != value)
                {
                    _serverApp = value;

                    if (_serverApp != null)
                    {
                        // Takes the first entry with an exact, case-sensitive match on internal
                        // name, or null when there is none.
                        _installedApp = _installerHub.GetInstalledApps().Find(x => x.InternalName == _serverApp.AppInternalName);

                        _installingApp = _installerHub.GetInstallingApps().Find(x => x.InternalName == _serverApp.AppInternalName);
                    }
                    else
                    {
                        // With no server app, both cached entries are cleared so no stale job or
                        // installation state survives.
                        _installedApp = null;
                        _installingApp = null;
                    }

                    // Raises every property because almost all of them read _serverApp,
                    // _installedApp or _installingApp.
                    OnAllPropertyChanged();
                }
            }
        }

        public Uri AppIcon
        {
            get
            {
                // Falls back to ImageUris.Empty when there is no app, the icon URL is empty, or it
                // cannot be parsed as a relative or absolute URI.
                if (_serverApp != null && !string.IsNullOrEmpty(_serverApp.Metadata.AppIconUrl) && Uri.TryCreate(_serverApp.Metadata.AppIconUrl, UriKind.RelativeOrAbsolute, out Uri iconUri))
                {
                    return iconUri;
                }
                return Resources.Images.ImageUris.Empty;
            }
        }

        public List<Uri> MarketingMediaList
        {
            get
            {
                // Returns null, not an empty list, when the app, its metadata or its media list is
                // missing. Bindings therefore see the absence of data differently from zero items.
                if (_serverApp != null && _serverApp.Metadata != null && _serverApp.Metadata.AppMedia != null)
                {
                    List<Uri> mediaList = new List<Uri>();
                    foreach (IxtelinServerAppMediaMaterial mediaMaterial in _serverApp.Metadata.AppMedia)
                    {
                        // Uses each media item's local path. Entries that fail to parse are
                        // skipped silently, so the list can be shorter than AppMedia.
                        if (Uri.TryCreate(mediaMaterial.AppMediaLocalPath, UriKind.RelativeOrAbsolute, out Uri mediaUri))
                        {
                            mediaList.Add(mediaUri);
                        }
                    }
                    return mediaList;
                }
                return null;
            }
        }

        /// <summary>
        /// Prefers the cached icon link and uses the remote link only when the cache is empty. An
        /// item is kept if it has either a tagline or a parsed icon. Without metadata, three blank
        /// placeholder entries are returned so the layout still shows three slots.
        /// </summary>
        public List<InstallPageSellPoint> SellPoints
        {
            get
            {
                if (_serverApp != null && _serverApp.Metadata != null && _serverApp.Metadata.AppUSP != null)
                {
                    List<InstallPageSellPoint> sellPoints = new List<InstallPageSellPoint>();
                    foreach (IxtelinServerAppUSP uspMaterial in _serverApp.Metadata.AppUSP)
                    {
                        Uri iconUri;
                        if (string.IsNullOrEmpty(uspMaterial.USPIconLinkCache))
                        {
                            // If TryCreate fails, iconUri comes back null. The item then survives
                            // only when it has a tagline.
                            Uri.TryCreate(uspMaterial.USPIconLink, UriKind.RelativeOrAbsolute, out iconUri);
                        }
                        else
                        {
                            Uri.TryCreate(uspMaterial.USPIconLinkCache, UriKind.RelativeOrAbsolute, out iconUri);
                        }
                        // Example: an item with an empty tagline and an unparseable link gives a
                        // null icon and is dropped. The same item with the tagline "Fast" is kept
                        // with ImageSource null.
                        if (!string.IsNullOrEmpty(uspMaterial.USPTagline) || iconUri != null)
                        {
                            sellPoints.Add(new InstallPageSellPoint { ImageSource = iconUri, Tagline = uspMaterial.USPTagline });
                        }
                    }
                    return sellPoints;
                }
                return new List<InstallPageSellPoint>
                {
                    new InstallPageSellPoint { ImageSource = null, Tagline = null },
                    new InstallPageSellPoint { ImageSource = null, Tagline = null },
                    new InstallPageSellPoint { ImageSource = null, Tagline = null },
                };
            }
        }

        /// <summary>
        /// Joins the supported languages with ", ". For example, ["en-US", "fr-FR"] becomes "en-US,
        /// fr-FR". Returns null when there is no language list.
        /// </summary>
        public string AppSupportedLangs
        {
            get
            {
                if (_serverApp != null && _serverApp.Metadata != null && _serverApp.Metadata.AppSupportLangs != null)
                {
                    List<string> langs = new List<string>();
                    foreach (var lang in _serverApp.Metadata.AppSupportLangs)
                    {
                        langs.Add(lang);
                    }
                    return string.Join(", ", langs);
                }
                return null;
            }
        }

        public string InstalledVersion
        {
            get
            {
                // Null when the app is not installed or the installed entry has no version.
                return _installedApp?.Version?.ToString();
            }
        }
        public bool IsShowRating
        {
            get
            {
                // Hides the rating only when it equals 0. With no server app the lifted comparison
                // is false, so this returns true.
                if (_serverApp?.AppRating == 0)
                {
                    return false;
                }
                return true;
            }
        }


        public bool IsShowNewFlag
        {
            get
            {
                // The New and Beta flags appear only for apps that are neither installed nor
                // showing an update, and only when the metadata tag code matches.
                return !IsInstalled && !IsShowUpdateAvailable && _serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.New;
            }
        }

        public bool IsShowBetaFlag
        {
            get
            {
                return !IsInstalled && !IsShowUpdateAvailable && _serverApp?.Metadata?.AppTag?.TagCode == IxtelinAppLocalTag.Beta;
            }
        }

        public bool IsShowInstalledFlag
        {
            get
            {
                // The Installed flag is suppressed when an update is available, so only one status
                // badge applies at a time.
                return IsInstalled && !IsShowUpdateAvailable;
            }
        }

        public bool IsInstalled
        {
            get
            {
                return _installedApp != null;
            }
        }

        public bool IsInstalledAndUpdateAvailable
        {
            get
            {
                return IsInstalled && IsShowUpdateAvailable;
            }
        }


        /// <summary>
        /// Compares the server and local System.Version values. For example, server 2.1.0 against
        /// local 2.0.5 gives true, and equal versions give false. Unlike IsShowUpdateButton, this
        /// ignores whether a job is running.
        /// </summary>
        public bool IsShowUpdateAvailable
        {
            get
            {
                if (_installedApp != null)
                {
                    Version serverVersion = _serverApp?.GetVersion();
                    Version localVersion = _installedApp.Version;
                    return serverVersion > localVersion;
                }
                return false;
            }
        }

        public bool IsShowInstallButton
        {
            get
            {
                // The install button needs both caches to be null, so it stays hidden during an
                // in-progress job even before the app is installed.
                return _installedApp == null && _installingApp == null;
            }
        }

        public bool IsShowUpdateVersion
        {
            get
            {
                return IsInstalled && _installingApp == null;
            }
        }

        /// <summary>
        /// Same version comparison as IsShowUpdateAvailable, but also requires no active job, so
        /// the button disappears once an update starts.
        /// </summary>
        public bool IsShowUpdateButton
        {
            get
            {
                if (_installedApp != null && _installingApp == null)
                {
                    Version serverVersion = _serverApp?.GetVersion();
                    Version localVersion = _installedApp.Version;
                    return serverVersion > localVersion;
                }
                return false;
            }
        }

        public bool IsShowCancelButton
        {
            get
            {
                // Cancel shows only in the four active states: waiting for download, downloading,
                // waiting for install and installing. It is hidden while paused, failed,
                // cancelling or ready.
                return _installingApp != null && (_installingApp.InstallStatus.IsDownloading() || _installingApp.InstallStatus.IsInstalling() || _installingApp.InstallStatus.IsWaitForDownload() || _installingApp.InstallStatus.IsWaitForInstall());
            }
        }

        public bool IsShowResumeButton
        {
            get
            {
                // Resume is offered only for a paused job. A paused job is not in the cancel
                // button's states, so the two buttons do not overlap.
                return _installingApp != null && _installingApp.InstallStatus.IsPaused();
            }
        }

        public bool IsShowRetryButton
        {
            get
            {
                // Retry is offered after either download or install failure. TryCancel performs
                // the retry for these states.
                return _installingApp != null && (_installingApp.InstallStatus.IsDownloadFailed() || _installingApp.InstallStatus.IsInstallFailed());
            }
        }

        /// <summary>
        /// Complement of the update button for an idle installed app: shown when the server version
        /// is not newer. For example, server 2.0 against local 2.0 gives true, and server 2.1
        /// against local 2.0 gives false.
        /// </summary>
        public bool IsShowLaunchButton
        {
            get
            {
                if (_installedApp != null && _installingApp == null)
                {
                    Version serverVersion = _serverApp?.GetVersion();
                    Version localVersion = _installedApp.Version;
                    return serverVersion <= localVersion;
                }
                return false;
            }
        }

        public double ProgressPercentage
        {
            get
            {
                // 0.0 when there is no job or the job has no progress object yet.
                return _installingApp?.InstallProgress?.TotalInstallProgressPercentage ?? 0.0;
            }
        }

        /// <summary>
        /// Picks a localized resource key for the first matching state in the chain. Paused, failed
        /// and other unmatched states, and the no-job case, return the literal "Unknown".
        /// </summary>
        public string StateMessage
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;
                    string resKey = null;

                    if (state.IsWaitForDownload())
                    {
                        resKey = "Install_WaitForDownload";
                    }
                    else if (state.IsDownloading())
                    {
                        resKey = "Install_Downloading";
                    }
                    else if (state.IsWaitForInstall())
                    {
                        // IsInUpdateRange switches to update wording, so an update waiting to
                        // install reads Install_WaitForUpdate rather than Install_WaitForInstall.
                        resKey = state.IsInUpdateRange() ? "Install_WaitForUpdate" : "Install_WaitForInstall";
                    }
                    else if (state.IsInstalling())
                    {
                        resKey = state.IsInUpdateRange() ? "Install_Updating" : "Install_Installing";
                    }
                    else if (state.IsCancelling())
                    {
                        resKey = "Install_Cancelling";
                    }
                    else if (state.IsReadyToLaunch())
                    {
                        resKey = "Install_Done";
                    }

                    if (!string.IsNullOrEmpty(resKey))
                    {
                        return LanguageService.GetText(resKey, TextCases.Original);
                    }
                }

                return "Unknown";
            }
        }

        /// <summary>
        /// True only for the four active states. Cancelling and ready-to-launch jobs have keys in
        /// StateMessage but return false here.
        /// </summary>
        public bool IsShowStateMessage
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;

                    if (state.IsWaitForDownload() || state.IsDownloading() || state.IsWaitForInstall() || state.IsInstalling())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A failed job takes precedence. Its error code falls into one of three groups:
        /// insufficient disk, the three download-service failures (shown as server unavailable), or
        /// unknown. With no failure, a disk-space shortfall for the server app's total size still
        /// yields the storage title. Null means no error.
        /// </summary>
        public string ErrorTitle
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;
                    if (state.IsDownloadFailed() || state.IsInstallFailed())
                    {
                        var errorcode = _installingApp.InstallerErrorCode;
                        string title;
                        if (errorcode == InstallerErrorCodes.InstallErrorInsufficientDiskSpace)
                        {
                            title = LanguageService.GetText("Install_InsufficientStorageSpace", TextCases.Original);
                        }
                        else if (errorcode == InstallerErrorCodes.InstallationServiceDownloadMetadataFailed || errorcode == InstallerErrorCodes.InstallationServiceDownloadGetStatusFailed || errorcode == InstallerErrorCodes.InstallationServiceDownloadPackageFailed)
                        {
                            title = LanguageService.GetText("Toast_Notification_Server_Unavailable_Title", TextCases.Original);
                        }
                        else
                        {
                            title = LanguageService.GetText("Toast_Notification_Unknown_Error_Title", TextCases.Original);
                        }

                        return title;
                    }
                }

                // This check runs even when nothing is installing, so the page can warn before
                // Install is pressed.
                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                {
                    return LanguageService.GetText("Install_InsufficientStorageSpace", TextCases.Original);
                }

                return null;
            }
        }

        /// <summary>
        /// Mirrors ErrorTitle's branches and precedence and returns the matching description text.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;
                    if (state.IsDownloadFailed() || state.IsInstallFailed())
                    {
                        var errorcode = _installingApp.InstallerErrorCode;
                        string message;
                        if (errorcode == InstallerErrorCodes.InstallErrorInsufficientDiskSpace)
                        {
                            message = LanguageService.GetText("Install_InsufficientStorageSpaceDescription", TextCases.Original);
                        }
                        else if (errorcode == InstallerErrorCodes.InstallationServiceDownloadMetadataFailed || errorcode == InstallerErrorCodes.InstallationServiceDownloadGetStatusFailed || errorcode == InstallerErrorCodes.InstallationServiceDownloadPackageFailed)
                        {
                            message = LanguageService.GetText("Toast_Notification_Server_Unavailable_Message", TextCases.Original);
                        }
                        else
                        {
                            // Only the unknown group exposes the numeric code. A code with value
                            // 42 appends " (Error Code: 42)" to the localized message.
                            message = LanguageService.GetText("Toast_Notification_Unknown_Error_Message", TextCases.Original) + $" (Error Code: {(int)errorcode})";
                        }

                        return message;
                    }
                }

                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                {
                    return LanguageService.GetText("Install_InsufficientStorageSpaceDescription", TextCases.Original);
                }

                return null;
            }
        }

        /// <summary>
        /// Formats the server app's total size with ByteConverter.Format and inserts it into the
        /// localized required-space template.
        /// </summary>
        public string ErrorRequiredSpace
        {
            get
            {
                var required = ServerApp.AppTotalSize;

                return LanguageService.GetText("Install_InsufficientStorageSpaceRequiredSpace", TextCases.Original, ByteConverter.Format(required));
            }
        }

        public string ErrorAvailableSpace
        {
            get
            {
                // Available space comes from EnvironmentVar and is formatted like the required
                // size, so the two values can be shown side by side.
                var available = EnvironmentVar.GetAvailableSpace("");

                return LanguageService.GetText("Install_InsufficientStorageSpaceAvailableSpace", TextCases.Original, ByteConverter.Format(available));
            }
        }


        /// <summary>
        /// Static, so the user's include choice is shared by every instance and persists across
        /// pages for the life of the process. It starts as true.
        /// </summary>
        private static bool _isIncludeChroma = true;

        /// <summary>
        /// True only for the two configured primary internal names, compared case-insensitively. It
        /// also requires that neither the primary nor its paired companion app is installed or
        /// currently installing. Any other app returns false.
        /// </summary>
        public bool IsShowIncludeChroma
        {
            get
            {
                if (_serverApp != null)
                {
                    var internalName = _serverApp.AppInternalName;
                    if (internalName.ToLowerInvariant() == Config.IxtelinSynapse4InternalName.ToLowerInvariant())
                    {
                        // Both the installed and installing lists are checked, so a companion
                        // already queued hides the option as well.
                        if (!_installerHub.GetInstalledApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower()
                            || x.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                        {
                            if (!_installerHub.GetInstallingApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower()
                              || x.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                            {
                                return true;
                            }
                        }
                    }
                    else if (internalName.ToLowerInvariant() == Config.IxtelinSynapse4BetaInternalName.ToLowerInvariant())
                    {
                        if (!_installerHub.GetInstalledApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower()
                            || x.InternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower()))
                        {
                            if (!_installerHub.GetInstallingApps().Any(x => x.InternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower()
                             || x.InternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower()))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Install and Update read this with the app name to decide whether to queue the paired
        /// companion install after the main one.
        /// </summary>
        public bool IsIncludeChroma
        {
            get { return _isIncludeChroma; }
            set
            {
                SetProperty(ref _isIncludeChroma, value);
            }
        }


        /// <summary>
        /// Filled in OnActivated from the hub, with a localized default when the hub returns
        /// nothing.
        /// </summary>
        private string chromaAppPublicName;

        public string ChromaAppPublicName
        {
            get { return chromaAppPublicName; }
            set
            {
                SetProperty(ref chromaAppPublicName, value);
            }
        }

        /// <summary>
        /// True for a failed job with any error code, or when the server app's size exceeds free
        /// disk space with no failure recorded.
        /// </summary>
        public bool IsShowWarningIcon
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;
                    if (state.IsDownloadFailed() || state.IsInstallFailed())
                    {
                        return true;
                    }
                }

                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// A failed job decides the result by its error code alone: true only for the
        /// insufficient-disk code, and false for other codes without consulting free space. With no
        /// failure, it falls back to the disk-space check.
        /// </summary>
        public bool IsShowNoSpaceWarnning
        {
            get
            {
                if (_installingApp != null)
                {
                    var state = _installingApp.InstallStatus;
                    if (state.IsDownloadFailed() || state.IsInstallFailed())
                    {
                        if (_installingApp.InstallerErrorCode == InstallerErrorCodes.InstallErrorInsufficientDiskSpace)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                if (_serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(_serverApp.AppTotalSize))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Set from outside this class. Nothing here derives it from the server app.
        /// </summary>
        private bool isShowBgAsMp4;
        public bool IsShowBgAsMp4
        {
            get { return isShowBgAsMp4; }
            set
            {
                SetProperty(ref isShowBgAsMp4, value);
            }
        }

        private bool isShowBgAsImage;
        public bool IsShowBgAsImage
        {
            get { return isShowBgAsImage; }
            set
            {
                SetProperty(ref isShowBgAsImage, value);
            }
        }

        /// <summary>
        /// TryCancel pauses the job and opens this popup. Every path that sets it back to false,
        /// including Cancel and Resume, triggers a background check that resumes the job if it is
        /// still paused. Dismissing the popup without cancelling therefore continues the install.
        /// </summary>
        private bool _isCancelPopupOpen;
        public bool IsCancelPopupOpen
        {
            get { return _isCancelPopupOpen; }
            set
            {
                // The resume check runs only on an actual change to false, because SetProperty
                // returns false when the value is unchanged.
                if (SetProperty(ref _isCancelPopupOpen, value))
                {
                    if (!value) // _isCancelPopupOpen is set to False
                    {
                        Task.Run(() =>
                        {
                            // Copies the field to a local because hub event handlers can replace
                            // or clear _installingApp while this task runs.
                            var installingApp = _installingApp;
                            if (installingApp != null)
                            {
                                var appInternalName = installingApp.InternalName;
                                if (installingApp.InstallStatus.IsPaused())
                                {
                                    try
                                    {
                                        _installerHub.Resume(appInternalName);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors are logged here because nothing observes the
                                        // Task.Run result.
                                        _logger.LogError(ex, $"Resume {appInternalName} failed.");
                                    }
                                }
                            }
                        });
                    }
                }
            }
        }

        public bool CanCancel
        {
            get
            {
                // Same rule as CanCancelCommand: a job exists and is not in its installing phase.
                return _installingApp != null && !_installingApp.InstallStatus.IsInstalling();
            }
        }

        public double USPTextFontSize
        {
            get
            {
                if (startupOptions != null && !string.IsNullOrEmpty(startupOptions.Culture))
                {
                    // Case-insensitive substring match. For example, a culture of "RU-ru" or
                    // "pt-BR" yields 10, and any other culture or a missing one yields 12.
                    if (startupOptions.Culture.ToLowerInvariant().Contains("ru-ru") || startupOptions.Culture.ToLowerInvariant().Contains("pt-br"))
                    {
                        return 12 - 2;
                    }
                }

                return 12;
            }
        }
        #endregion


        #region Public Commands


        public RelayCommand InstallCommand { get; }
        /// <summary>
        /// Async void entry point for InstallCommand, so every failure is caught and logged here.
        /// It runs space checks and a chain of confirmation popups; declining any popup aborts. It
        /// then optionally shows a cross-promotion, sends analytics, starts the install without
        /// awaiting it, and may queue the companion app.
        /// </summary>
        public async void Install()
        {
            try
            {
                // Without a server app nothing happens. CanInstall normally keeps the command
                // disabled in that case anyway.
                if (_serverApp == null)
                {
                    return;
                }
                _logger?.LogInformation($"Install disk space required:{ByteConverter.Format(ServerApp.AppTotalSize)}, available:{ByteConverter.Format(EnvironmentVar.GetAvailableSpace(""))}");
                // On insufficient space it only refreshes the page, so ErrorTitle, the warning
                // icon and the no-space properties now report the shortage. No install is started.
                if (!EnvironmentVar.IsDiskSpaceEnough(ServerApp.AppTotalSize))
                {
                    _logger?.LogWarning("Disk space not enough.");
                    OnAllPropertyChanged();
                    return;
                }

                // Names are compared lowercased. When IsSynapse3Installed reports true, either the
                // primary or its companion requires the user to confirm the uninstall warning
                // before continuing.
                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower() || _serverApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower())
                {
                    if (_installerHub.IsSynapse3Installed())
                    {
                        if (!await popupService.ShowUninstallSy3ForSy4WarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower() || _serverApp.AppInternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower())
                {
                    if (_installerHub.IsSynapse3Installed())
                    {
                        if (!await popupService.ShowUninstallSy3ForSy4BetaWarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                // Installing the beta primary on a machine where IsSynapse3Installed is false and
                // the release primary is not installed shows a separate confirmation.
                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower() && !_installerHub.IsSynapse3Installed())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower()))
                    {
                        if (!await popupService.ShowInstallSy4BetaWarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower() && !_installerHub.IsSynapse3Installed())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        if (!await popupService.ShowInstallChromaBetaWarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }

                Queue<string> appNamesToBeUninstallFirst = new Queue<string>();

                // When IsSynapse4BetaInstalled is true and the user confirms, the name of the
                // installed counterpart is enqueued. Declining returns before anything else runs.
                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower() && _installerHub.IsSynapse4BetaInstalled())
                {
                    if (!await popupService.ShowUninstallSy4BetaForSy4WarningAsync(_serverApp.Metadata.AppPublicName))
                    {
                        return;
                    }
                    appNamesToBeUninstallFirst.Enqueue(Config.IxtelinSynapse4BetaInternalName);
                }

                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower() && _installerHub.IsSynapse4BetaInstalled())
                {
                    if (!await popupService.ShowUninstallSy4BetaForChromaWarningAsync(_serverApp.Metadata.AppPublicName))
                    {
                        return;
                    }
                    appNamesToBeUninstallFirst.Enqueue(Config.IxtelinChromaBetaInternalName);
                }

                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower())
                {
                    if (_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower()))
                    {
                        if (!await popupService.ShowUninstallSy4ForSy4BetaWarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                        appNamesToBeUninstallFirst.Enqueue(Config.IxtelinSynapse4InternalName);
                    }
                }

                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower())
                {
                    if (_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        if (!await popupService.ShowUninstallSy4ForChromaBetaWarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                        appNamesToBeUninstallFirst.Enqueue(Config.IxtelinChromaInternalName);
                    }
                }

                // Any exception from GetIsNetworkAvailable is logged and treated as no network, so
                // the cross-promotion is skipped rather than aborting the install.
                bool isInternetAvailable = false;
                try
                {
                    isInternetAvailable = NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "GetIsNetworkAvailable failed.");
                }
                if (isInternetAvailable)
                {
                    // Awaited before the main install starts, so the promotion popup appears first
                    // and a promoted app may be queued ahead of this one. Its bool result is not
                    // used here.
                    await this.ShowCrossPromotion(startupOptions.IsOfflineMode, startupOptions.IsUninstall);
                }

                // When the app matches the startup app outside uninstall mode, a user-action event
                // and an install-start event are sent with promote method None. Any other app
                // sends only an install start marked Passive.
                if (_serverApp.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower() && !startupOptions.IsUninstall)
                {
                    SendBigData(IxtelinEventCategory.UserAction, IxtelinEventAction.Install, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                    SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Start, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                }
                else
                {
                    SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Start, IxtelinEventPromoteMethod.Passive, _serverApp.AppInternalName);
                }

                // Uses exact, case-sensitive equality on the app names. When either beta variant
                // is installed it calls ForceInstallAsync instead of InstallAsync. Neither call is
                // awaited, so Install continues immediately.
                if ((_serverApp.AppInternalName == Config.IxtelinChromaInternalName || _serverApp.AppInternalName == Config.IxtelinSynapse4InternalName)
                    && (_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower()) || _installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower())))
                {
                    _installerHub.ForceInstallAsync(_serverApp.AppInternalName, startupOptions.IsOfflineMode);
                }
                else
                {
                    _installerHub.InstallAsync(_serverApp.AppInternalName, startupOptions.IsOfflineMode);
                }


                // The companion is queued only when the include option is on, the app is the
                // release or beta primary, and the matching companion is not already installed.
                if (IsIncludeChroma && _serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                    {
                        SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Start, IxtelinEventPromoteMethod.Passive, Config.IxtelinChromaInternalName);
                        // Fetches the server app list with "en-US" to find the companion's size.
                        // If that size does not fit in free space, the method returns after
                        // logging and the companion is not queued.
                        var apps = await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, "en-US");
                        var chromaApp = apps.FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                        if (chromaApp != null && !EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize))//不够了
                        {
                            _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");
                            return;
                        }
                        else
                        {
                            _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");

                            // Queued online (offline flag false) and not awaited, regardless of
                            // the startup offline mode.
                            _installerHub.InstallAsync(Config.IxtelinChromaInternalName, false);
                        }
                    }
                }
                else if (IsIncludeChroma && _serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4BetaInternalName.ToLower())
                {
                    if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower()))
                    {
                        SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Start, IxtelinEventPromoteMethod.Passive, Config.IxtelinChromaBetaInternalName);
                        var apps = await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, "en-US");
                        var chromaApp = apps.FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaBetaInternalName.ToLower());
                        if (chromaApp != null && !EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize))//不够了
                        {
                            _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");
                            return;
                        }
                        else
                        {
                            _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");
                            _installerHub.InstallAsync(Config.IxtelinChromaBetaInternalName, false);
                        }
                    }
                }
            }
            catch (ApplicationException ex)
            {
                _logger?.LogError(ex, "Install failed.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Install failed.");
            }
        }

        /// <summary>
        /// Enables InstallCommand only while ServerApp is set. OnAllPropertyChanged re-evaluates it
        /// after each change.
        /// </summary>
        public bool CanInstall()
        {
            return ServerApp != null;
        }


        public RelayCommand UpdateCommand { get; }
        /// <summary>
        /// Follows the same space check as Install but with only the single uninstall warning. It
        /// has no cross-promotion and sends no analytics, and it calls UpdateAsync without awaiting
        /// it.
        /// </summary>
        public async void Update()
        {
            try
            {
                if (_serverApp == null)
                {
                    return;
                }

                _logger?.LogInformation($"Update disk space required:{ByteConverter.Format(ServerApp.AppTotalSize)}, available:{ByteConverter.Format(EnvironmentVar.GetAvailableSpace(""))}");

                if (!EnvironmentVar.IsDiskSpaceEnough(ServerApp.AppTotalSize))
                {
                    // Refreshes the page so the no-space warning appears, then stops without
                    // updating.
                    OnAllPropertyChanged();
                    return;
                }


                if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower() || _serverApp.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower())
                {
                    if (_installerHub.IsSynapse3Installed())
                    {
                        if (!await popupService.ShowUninstallSy3ForSy4WarningAsync(_serverApp.Metadata.AppPublicName))
                        {
                            return;
                        }
                    }
                }


                _installerHub.UpdateAsync(_serverApp.AppInternalName);

                // The companion is added only when both the include choice and IsShowIncludeChroma
                // are true, and only for the release primary. Its size is checked the same way as
                // in Install.
                if (IsIncludeChroma && IsShowIncludeChroma)
                {
                    if (_serverApp.AppInternalName.ToLower() == Config.IxtelinSynapse4InternalName.ToLower())
                    {
                        if (!_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower()))
                        {
                            var apps = await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, "en-US");
                            var chromaApp = apps.FirstOrDefault(p => p.AppInternalName.ToLower() == Config.IxtelinChromaInternalName.ToLower());
                            if (chromaApp != null && !EnvironmentVar.IsDiskSpaceEnough(chromaApp.AppTotalSize))//不够了
                            {
                                _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");
                                return;
                            }
                            else
                            {
                                _logger?.LogInformation($"chromaApp.AppTotalSize:{chromaApp.AppTotalSize}");

                                _installerHub.InstallAsync(Config.IxtelinChromaInternalName, false);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Install failed.");
            }
        }

        public bool CanUpdate()
        {
            return ServerApp != null;
        }

        public RelayCommand ResumeCommand { get; }
        /// <summary>
        /// Resumes through the hub, then closes the cancel popup. The setter's background check
        /// then finds the job no longer paused and takes no further action.
        /// </summary>
        public void Resume()
        {
            try
            {
                if (_serverApp != null)
                {
                    _installerHub.Resume(_serverApp.AppInternalName);
                    IsCancelPopupOpen = false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Resume failed.");
            }
        }

        public RelayCommand TryCancelCommand { get; }
        /// <summary>
        /// Acts according to the job's state. Pre-install active states pause the job and open the
        /// cancel popup. Paused does nothing. Failed states retry through an awaited InstallAsync.
        /// Ready-to-launch launches the app. Anything else is logged as a state error.
        /// </summary>
        public async void TryCancel()
        {
            try
            {
                // CanCancelCommand gates this command on _installingApp being non-null, which
                // these reads rely on.
                var appInternalName = _installingApp.InternalName;
                var state = _installingApp.InstallStatus;
                // The installing state is excluded here. CanCancelCommand disables the command in
                // that state, and if it still arrives it reaches the state-error branch.
                if (state.IsWaitForDownload() || state.IsDownloading() || state.IsWaitForInstall())
                {
                    // Pausing before opening the popup means that closing the popup without
                    // cancelling resumes the job through the IsCancelPopupOpen setter.
                    _installerHub.Pause(appInternalName);
                    IsCancelPopupOpen = true;
                }
                else if (state.IsPaused())
                {
                    // do nothing
                }
                else
                {
                    if (state.IsDownloadFailed() || state.IsInstallFailed()) // retry
                    {
                        try
                        {
                            // Retries use online mode (false) and are awaited, so errors are
                            // caught by this inner handler.
                            await _installerHub.InstallAsync(appInternalName, false);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, $"Retry {appInternalName} failed.");
                        }
                    }
                    else if (state.IsReadyToLaunch()) // launch
                    {
                        try
                        {
                            _installerHub.Launch(appInternalName);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, $"Launch {appInternalName} failed.");
                        }
                    }
                    else
                    {
                        _logger?.LogError(null, $"State error: state={state}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "TryCancel failed.");
            }
        }

        public RelayCommand CancelCommand { get; }
        /// <summary>
        /// Sends a pause-or-cancel analytics event with promote method None for the startup app, or
        /// Passive for any other app. It then cancels through the hub and closes the popup.
        /// </summary>
        public void Cancel()
        {
            try
            {
                if (_serverApp != null)
                {
                    // which button
                    if (_serverApp.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower())
                    {
                        SendBigData(IxtelinEventCategory.UserAction, IxtelinEventAction.PauseCancelDownload, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName);
                    }
                    else
                    {
                        SendBigData(IxtelinEventCategory.UserAction, IxtelinEventAction.PauseCancelDownload, IxtelinEventPromoteMethod.Passive, _serverApp.AppInternalName);
                        SendBigData(IxtelinEventCategory.UserAction, IxtelinEventAction.PauseCancelDownload, IxtelinEventPromoteMethod.Passive, _serverApp.AppInternalName);
                    }

                    // Cancel runs before the popup closes, so the setter's resume check sees the
                    // job after cancellation has been requested.
                    _installerHub.Cancel(_serverApp.AppInternalName);
                    IsCancelPopupOpen = false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Cancel failed.");
            }
        }

        public bool CanCancelCommand()
        {
            // Shared CanExecute for TryCancel and Cancel: a job must exist and must not be
            // installing.
            return _installingApp != null && !_installingApp.InstallStatus.IsInstalling();
        }


        public RelayCommand LaunchCommand { get; }
        public void Launch()
        {
            try
            {
                if (_serverApp != null)
                {
                    // The promote method comes from BigDataHelper for this app and the startup
                    // app. The event kind depends on whether this is the startup app outside
                    // uninstall mode.
                    IxtelinEventPromoteMethod promoteMethod = BigDataHelper.GetPromoteMethod(_serverApp.AppInternalName, startupOptions.AppInternalName);
                    if (_serverApp.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower() && !startupOptions.IsUninstall)
                    {
                        SendBigData(IxtelinEventCategory.UserAction, IxtelinEventAction.Start, promoteMethod, _serverApp.AppInternalName);
                    }
                    else
                    {
                        SendBigData(IxtelinEventCategory.LandingPage, IxtelinEventAction.Launch, promoteMethod, _serverApp.AppInternalName);
                    }

                    // The hub launches the app after the analytics event has been sent.
                    _installerHub.Launch(_serverApp.AppInternalName);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Launch failed.");
            }
        }


        /// <summary>
        /// Bound to LearnMore. Its string parameter is used only for analytics; the link opened
        /// comes from ServerApp.
        /// </summary>
        public AsyncRelayCommand<string> LearnMoreCommand { get; }

        public RelayCommand StartFacebookCommand { get; }
        /// <summary>
        /// Each social command opens its configured URL as the logged-in user without elevation,
        /// then records a landing-page click tagged with that platform.
        /// </summary>
        public void StartFacebook()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinFacbookUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Facebook);
        }

        public RelayCommand StartInstagramCommand { get; }
        public void StartInstagram()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinInstagramUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Instagram);
        }

        public RelayCommand StartThreadsCommand { get; }
        public void StartThreads()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinThreadsUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Threads);
        }

        public RelayCommand StartYoutubeCommand { get; }
        public void StartYoutube()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinYoutubeUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Youtube);
        }

        public RelayCommand StartTiktokCommand { get; }
        public void StartTiktok()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinTiktokUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Tiktok);
        }

        public RelayCommand StartTwitchCommand { get; }
        public void StartTwitch()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinTwitchUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Twitch);
        }

        public RelayCommand StartDiscordCommand { get; }
        public void StartDiscord()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinDiscordUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Discord);
        }

        public RelayCommand StartInsiderCommand { get; }
        public void StartInsider()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinInsiderUrl);
            SendSocialBigdata(IxtelinSocialPlatform.Insider);
        }
        public RelayCommand StartXCommand { get; }
        public void StartX()
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinXUrl);
            SendSocialBigdata(IxtelinSocialPlatform.X);
        }

        #endregion

        #region Internals
        /// <summary>
        /// The base call runs first to keep ObservableRecipient's activation behaviour. The
        /// companion's public name falls back to a localized default when the hub has none. The
        /// page is refreshed after subscribing so it reflects the current hub state.
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();
            ChromaAppPublicName = _installerHub.GetChromaAppPublicName();
            if (string.IsNullOrEmpty(ChromaAppPublicName))
            {
                ChromaAppPublicName = LanguageService.GetText("Common_IxtelinChroma", TextCases.Original);
            }
            // Subscriptions live only between activation and deactivation. Hub events arriving
            // while the page is inactive are not seen, and the final refresh reconciles the state.
            _installerHub.InstalledAppAdded += InstallerHub_InstalledAppAdded;
            _installerHub.InstalledAppRemoved += InstallerHub_InstalledAppRemoved;
            _installerHub.InstalledAppUpdated += InstallerHub_InstalledAppUpdated;
            _installerHub.InstallingAppAdded += InstallerHub_InstallingAppAdded;
            _installerHub.InstallingAppRemoved += InstallerHub_InstallingAppRemoved;
            _installerHub.AppInstallProgressChanged += InstallerHub_AppInstallProgressChanged;
            _installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;

            OnAllPropertyChanged();
        }

        /// <summary>
        /// Removes exactly the seven handlers added in OnActivated. Any handler added there must
        /// also be removed here, or the hub keeps a reference to this instance.
        /// </summary>
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            _installerHub.InstalledAppAdded -= InstallerHub_InstalledAppAdded;
            _installerHub.InstalledAppRemoved -= InstallerHub_InstalledAppRemoved;
            _installerHub.InstalledAppUpdated -= InstallerHub_InstalledAppUpdated;
            _installerHub.InstallingAppAdded -= InstallerHub_InstallingAppAdded;
            _installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;
            _installerHub.AppInstallProgressChanged -= InstallerHub_AppInstallProgressChanged;
            _installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;
        }

        /// <summary>
        /// All hub handlers filter by exact internal name against the current server app, because
        /// the hub raises events for every app.
        /// </summary>
        private void InstallerHub_InstallingAppAdded(object sender, Core.Events.InstallingAppAddedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installingApp = e.App;
                OnAllPropertyChanged();
                // CancelCommand is re-notified immediately on the event's thread, in addition to
                // the notification queued on the dispatcher by OnAllPropertyChanged.
                CancelCommand?.NotifyCanExecuteChanged();
            }
        }

        private void InstallerHub_InstallingAppRemoved(object sender, Core.Events.InstallingAppRemovedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                // Clearing the job makes the install, update or launch buttons reappear, based on
                // _installedApp.
                _installingApp = null;
                OnAllPropertyChanged();
                CancelCommand?.NotifyCanExecuteChanged();
            }
        }

        private void InstallerHub_InstalledAppAdded(object sender, Core.Events.InstalledAppAddedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = e.App;
                OnAllPropertyChanged();
                CancelCommand?.NotifyCanExecuteChanged();
            }
        }

        private void InstallerHub_InstalledAppRemoved(object sender, Core.Events.InstalledAppRemovedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = null;
                OnAllPropertyChanged();
                CancelCommand?.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Replaces the installed entry so InstalledVersion and the update and launch flags use the
        /// new version.
        /// </summary>
        private void InstallerHub_InstalledAppUpdated(object sender, Core.Events.InstalledAppUpdatedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                _installedApp = e.App;
                OnAllPropertyChanged();
            }
        }

        /// <summary>
        /// No cached field is replaced. Properties re-read InstallStatus from the stored
        /// _installingApp.
        /// </summary>
        private void InstallerHub_AppInstallStatusChanged(object sender, Core.Events.AppInstallStatusChangedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                OnAllPropertyChanged();
            }
        }

        private void InstallerHub_AppInstallProgressChanged(object sender, Core.Events.AppInstallProgressChangedArgs e)
        {
            if (e.App.InternalName == _serverApp?.AppInternalName)
            {
                // Unlike the other handlers, this raises only ProgressPercentage instead of every
                // property. It still marshals to the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    OnPropertyChanged(nameof(ProgressPercentage));
                });
            }
        }

        /// <summary>
        /// Queues the refresh with BeginInvoke, so it is safe to call from hub event threads but
        /// runs later. A null property name tells WPF bindings that every property changed. The
        /// five commands with CanExecute state are then re-evaluated.
        /// </summary>
        public void OnAllPropertyChanged()
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged((string)null);
                UpdateCommand.NotifyCanExecuteChanged();
                ResumeCommand.NotifyCanExecuteChanged();
                InstallCommand.NotifyCanExecuteChanged();
                CancelCommand.NotifyCanExecuteChanged();
                TryCancelCommand.NotifyCanExecuteChanged();
            });
        }

        /// <summary>
        /// Fetches promotions for the startup app, drops the current app from the head of the list,
        /// and drops any that would not fit on disk alongside the current app. It picks the first
        /// remaining entry and shows the popup. It returns true only when the promoted app's
        /// install was queued.
        /// </summary>
        private async Task<bool> ShowCrossPromotion(bool isOfflineMode = false, bool isUninstall = false)
        {
            _logger?.LogInformation("Try to get promoted app");
            this.promoteAppMaterial = null;
            string appInternalName = startupOptions.AppInternalName.ToLower();
            _logger?.LogInformation($"primaryAppInternalName is {appInternalName}");

            Dictionary<int, IxtelinServerAppPromotionMaterial> promoteApps = await _installerHub.GetPromoteApps(appInternalName, isOfflineMode, isUninstall);

            // A null or empty result means no popup is shown and promoteAppMaterial stays null.
            if (promoteApps == null || promoteApps.Count == 0)
            {
                _logger?.LogInformation("No proper promoted apps");
                return false;
            }

            // Only the first entry in enumeration order is compared with the current app. If it
            // matches, the entry with that name is removed by key.
            if (this._serverApp.AppInternalName.ToLower() == promoteApps.ElementAt(0).Value.AppInternalName.ToLower())
            {
                _logger?.LogInformation("{0} is self, do not promote", promoteApps.ElementAt(0).Value.AppInternalName);
                var promoterHead = promoteApps.ToList().FirstOrDefault(kvp => kvp.Value.AppInternalName.ToLower() == _serverApp.AppInternalName.ToLower());
                if (promoterHead.Value != null)
                {
                    promoteApps.Remove(promoterHead.Key);
                }
            }

            var allServerApps = await _installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, "en-US");
            // Iterates over a snapshot of the keys because entries are removed inside the loop.
            foreach (var itemIndex in promoteApps.Keys.ToArray())
            {
                var promoteApp = promoteApps[itemIndex];
                var serverApp = allServerApps.FirstOrDefault(x => string.Equals(x.AppInternalName, promoteApp.AppInternalName, StringComparison.OrdinalIgnoreCase));
                // Checks the combined size. For example, with a current app of 500 MB and a
                // promoted app of 300 MB, IsDiskSpaceEnough is asked about 800 MB, and the
                // promotion is dropped if that does not fit.
                if (serverApp != null && !EnvironmentVar.IsDiskSpaceEnough(ServerApp.AppTotalSize + serverApp.AppTotalSize))//不够了
                {
                    promoteApps.Remove(itemIndex);
                }
            }

            if (promoteApps.Count > 0)
            {
                // The first remaining entry in the dictionary's enumeration order becomes the
                // promotion shown.
                this.promoteAppMaterial = promoteApps.ElementAt(0).Value;
            }

            if (this.promoteAppMaterial == null)
            {
                return false;
            }

            var promoteAppName = this.promoteAppMaterial.AppInternalName;
            _logger?.LogInformation("Promoted app is: {0}", promoteAppName);
            // handle big data filtering, only send once per promote per app per method during a setup
            Tuple<string, string, string, string, IxtelinSocialPlatform> keyPromoteShow = Tuple.Create(Enum.GetName(typeof(IxtelinEventCategory), IxtelinEventCategory.CrossPromote), Enum.GetName(typeof(IxtelinEventAction), IxtelinEventAction.PopShow), Enum.GetName(typeof(IxtelinEventPromoteMethod), IxtelinEventPromoteMethod.Active), promoteAppName.ToLower(), IxtelinSocialPlatform.Unknown);
            Tuple<string, string, string, string, IxtelinSocialPlatform> keyPromoteClick = Tuple.Create(Enum.GetName(typeof(IxtelinEventCategory), IxtelinEventCategory.CrossPromote), Enum.GetName(typeof(IxtelinEventAction), IxtelinEventAction.PopClick), Enum.GetName(typeof(IxtelinEventPromoteMethod), IxtelinEventPromoteMethod.Active), promoteAppName.ToLower(), IxtelinSocialPlatform.Unknown);
            // The test uses keyPromoteShow and does not depend on the loop item. Once that key is
            // in SentBigDataCacheDict, every entry is removed and the method returns false at the
            // next check.
            foreach (KeyValuePair<int, IxtelinServerAppPromotionMaterial> promotionItem in promoteApps.ToList())
            {
                if (BigDataHelper.SentBigDataCacheDict.ContainsKey(keyPromoteShow))
                {
                    promoteApps.Remove(promotionItem.Key);
                }
            }

            // A promotion already shown during this setup is not shown again.
            if (promoteApps.Count == 0)
            {
                return false;
            }

            // Resolves the display name from the shared mapping first, then the local mapping, and
            // otherwise uses the internal name.
            string appPublicName = promoteAppName;

            if (IxtelinAppNamesMapping.InternalToPublicMapping.ContainsKey(promoteAppName))
            {
                appPublicName = IxtelinAppNamesMapping.InternalToPublicMapping[promoteAppName];
            }
            else
            {
                if (IxtelinAppNamesMapping.InternalToPublicMappingLocal.ContainsKey(promoteAppName))
                {
                    appPublicName = IxtelinAppNamesMapping.InternalToPublicMappingLocal[promoteAppName];
                }
            }

            // The continue button text is uppercased and includes the public name. The image comes
            // from the promotion's local popup image path.
            CrossPromotionParameters promotionParameters = new()
            {
                CancelButtonText = LanguageService.GetText("Popup_CrossPromotion_Cancel_Text", TextCases.Original),
                ContinueButtonText = LanguageService.GetText("Popup_CrossPromotion_Continue_Text", TextCases.Upper, appPublicName),
                PromotionImageLink = new Uri(this.promoteAppMaterial.PromotionPopupImageLocalPath),
            };
            SendBigData(IxtelinEventCategory.CrossPromote, IxtelinEventAction.PopShow, IxtelinEventPromoteMethod.Active, promoteAppName);
            // The promoted app installs only if the user accepts and its name is non-empty. The
            // current server app must have no LocalApp, and the promoted app must differ from both
            // the startup app and the current app. It must also be neither installed nor
            // installing. Failing any condition, including after acceptance, logs PopCancel and
            // returns false.
            if (await popupService.ShowCrossPromotionAsync(promotionParameters) && !string.IsNullOrEmpty(promoteAppName) && _serverApp.LocalApp == null && startupOptions.AppInternalName.ToLower() != promoteAppName.ToLower() && _serverApp.AppInternalName.ToLower() != promoteAppName.ToLower() && !_installerHub.GetInstalledApps().Any(p => p.InternalName.ToLower() == promoteAppName.ToLower()) && !_installerHub.GetInstallingApps().Any(p => p.InternalName.ToLower() == promoteAppName.ToLower()))
            {
                var promoteServerApp = allServerApps.FirstOrDefault(p => p.AppInternalName.ToLower() == promoteAppName.ToLower());
                // Checks the promoted app's size on its own. A shortfall returns false without
                // sending a click event.
                if (promoteServerApp != null && !EnvironmentVar.IsDiskSpaceEnough(promoteServerApp.AppTotalSize))//不够了
                {
                    _logger?.LogInformation($"promoApp.AppTotalSize:{promoteServerApp.AppTotalSize}");
                    return false;
                }
                else
                {
                    _logger?.LogInformation($"promoApp.AppTotalSize:{promoteServerApp?.AppTotalSize}");

                    SendBigData(IxtelinEventCategory.CrossPromote, IxtelinEventAction.PopClick, IxtelinEventPromoteMethod.Active, promoteAppName);
                    SendBigData(IxtelinEventCategory.Install, IxtelinEventAction.Start, IxtelinEventPromoteMethod.Active, promoteAppName);
                    // Queued online and not awaited, so the main install in Install starts right
                    // after it.
                    _installerHub.InstallAsync(promoteAppName, false);
                }
            }
            else
            {
                SendBigData(IxtelinEventCategory.CrossPromote, IxtelinEventAction.PopCancel, IxtelinEventPromoteMethod.Active, promoteAppName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a learn-more event marked None for the startup app or Passive otherwise. It then
        /// opens ServerApp's learn-more link on a thread-pool thread as the logged-in user.
        /// </summary>
        private async Task LearnMore(string appInternalName)
        {
            if (appInternalName.ToLower() == startupOptions.AppInternalName.ToLower())
            {
                SendBigData(IxtelinEventCategory.LandingPage, IxtelinEventAction.LearnMore, IxtelinEventPromoteMethod.None, appInternalName);
            }
            else
            {
                SendBigData(IxtelinEventCategory.LandingPage, IxtelinEventAction.LearnMore, IxtelinEventPromoteMethod.Passive, appInternalName);
            }
            await Task.Run(() => AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(ServerApp.Metadata.AppLearnMoreLink));
        }

        /// <summary>
        /// The promote method is None when the current app is the startup app and Passive
        /// otherwise, matching the other landing-page events.
        /// </summary>
        private void SendSocialBigdata(IxtelinSocialPlatform socialPlatform)
        {
            if (_serverApp.AppInternalName.ToLower() == startupOptions.AppInternalName.ToLower())
            {
                SendBigData(IxtelinEventCategory.LandingPage, IxtelinEventAction.PipEntryClick, IxtelinEventPromoteMethod.None, _serverApp.AppInternalName, socialPlatform);
            }
            else
            {
                SendBigData(IxtelinEventCategory.LandingPage, IxtelinEventAction.PipEntryClick, IxtelinEventPromoteMethod.Passive, _serverApp.AppInternalName, socialPlatform);
            }
        }

        /// <summary>
        /// Forwards to BigDataHelper with this instance's logger, client and startup options.
        /// Callers in this class do not await the returned Task, so sends run alongside the UI
        /// flow.
        /// </summary>
        private async Task SendBigData(
                                        IxtelinEventCategory ixtelinEventCategory,
                                        IxtelinEventAction ixtelinEventAction,
                                        IxtelinEventPromoteMethod ixtelinEventPromoteMethod,
                                        string appInternalName,
                                        IxtelinSocialPlatform socialPlatform = IxtelinSocialPlatform.Unknown
                                      )
        {
            await BigDataHelper.SendBigData(_logger, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod, appInternalName, socialPlatform);
        }
        #endregion
    }
}
