/*
 * View model for the main window that reacts to installer hub events on the UI thread. It turns
 * install, uninstall and failure events into toast notifications, remembers the first app that
 * reported RestartRequired, and queues finished installs for auto-launch. Two pieces of shared
 * state, needRebootApp and pendingAutoLaunchApps, are acted on only once the hub reports no
 * installing apps: then queued apps are launched and usage events sent, or a restart toast and
 * popup are shown. Toast button presses come back through ToastNotificationManagerCompat and are
 * mapped to hub calls such as Reboot, InstallAsync and Cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using DalveLio.Core;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using DalveLio.Core.Common;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Core.Security;
using DalveLio.Hub;
using DalveLio.UI.Error;
using DalveLio.UI.Language.Service;
using DalveLio.UI.Model;
using DalveLio.UI.Toast;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace DalveLio.UI.ViewModel;

public class MainWindowViewModel : ObservableRecipient
{
    private readonly ILogger log;
    private IInstallerHub installerHub;
    private IPopupService popupService;
    private Core.Bigdata.KinesisBigDataClient kinesisBigDataClient;
    private StartupOption startupOptions;
    private ToastNotificationHelper toastNotificationHelper;
    /// <summary>
    /// Holds at most one app that needs a restart; later RestartRequired apps are ignored until
    /// this one is handled and cleared.
    /// </summary>
    private IxtelinLocalApp needRebootApp;
    private bool isAutoLaunch = true;
    /// <summary>
    /// Apps whose installation finished and that wait to be launched once no installation is still
    /// running; names are unique, compared case-insensitively.
    /// </summary>
    private readonly List<IxtelinLocalApp> pendingAutoLaunchApps = new();

    public InstallingAppListDropdownViewModel InstallingAppListDropdownViewModel { get; private set; }

    /// <summary>
    /// Computed on each read from the file version of the executing assembly.
    /// </summary>
    public string CurrentLwiVersion => GetAsmVersion().ToString();

    public bool IsAutoLaunch
    {
        get => isAutoLaunch;
        set
        {
            // The startup options are written before SetProperty, so they receive the value even
            // when it equals the current field; auto-launch later reads the startup options, not
            // this field.
            startupOptions.IsAutoLaunchAfterInstall = value;
            SetProperty(ref isAutoLaunch, value, nameof(IsAutoLaunch));
        }
    }

    public MainWindowViewModel(ILogger log,
        IInstallerHub installerHub,
        IPopupService popupService,
        Core.Bigdata.KinesisBigDataClient kinesisBigDataClient,
        StartupOption startupOptions,
        ToastNotificationHelper toastNotificationHelper,
        InstallingAppListDropdownViewModel installingAppListDropdownViewModel)
    {
        this.log = log;
        this.installerHub = installerHub;
        this.popupService = popupService;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
        this.toastNotificationHelper = toastNotificationHelper;
        this.InstallingAppListDropdownViewModel = installingAppListDropdownViewModel;

        // Setting IsActive on an ObservableRecipient calls OnActivated, so the hub and toast
        // subscriptions are made during construction.
        IsActive = true;
    }

    protected override void OnActivated()
    {
        InstallingAppListDropdownViewModel.IsActive = true;

        installerHub.IxtelinDeviceConnected += InstallerHub_IxtelinDeviceConnected;
        installerHub.AppInstalled += InstallerHub_AppInstalled;
        installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;
        installerHub.AppLaunched += InstallerHub_AppLaunched;
        installerHub.AppUninstalled += InstallerHub_AppUninstalled;
        installerHub.InstallingAppRemoved += InstallerHub_InstallingAppRemoved;

        // Subscribing to a static event ties this instance to the toast system until OnDeactivated
        // removes the handler.
        ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

        base.OnActivated();
    }

    /// <summary>
    /// Mirrors OnActivated handler for handler, so deactivating stops every hub and toast callback
    /// and the dropdown view model's activity.
    /// </summary>
    protected override void OnDeactivated()
    {
        InstallingAppListDropdownViewModel.IsActive = false;

        installerHub.IxtelinDeviceConnected -= InstallerHub_IxtelinDeviceConnected;
        installerHub.AppInstalled -= InstallerHub_AppInstalled;
        installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;
        installerHub.AppLaunched -= InstallerHub_AppLaunched;
        installerHub.AppUninstalled -= InstallerHub_AppUninstalled;
        installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;

        ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;

        base.OnDeactivated();
    }

    private void InstallerHub_AppInstallStatusChanged(object? sender, AppInstallStatusChangedArgs e)
    {
        if (e.App == null)
        {
            return;
        }

        // Hub events may arrive off the UI thread; the work is queued to the dispatcher, and the
        // event's app is read when the queued work runs.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
        {
            if (e.App.InstallStatus.IsDownloadFailed())
            {
                var errorCode = e.App.InstallerErrorCode;

                // Only these three download error codes count as server access problems with Retry
                // and Cancel buttons; any other download failure, and every install failure, gets
                // the generic error toast.
                if (errorCode == InstallerErrorCodes.InstallationServiceDownloadMetadataFailed
                    || errorCode == InstallerErrorCodes.InstallationServiceDownloadPackageFailed
                    || errorCode == InstallerErrorCodes.InstallationServiceDownloadGetStatusFailed)
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, Config.ToastIconForServerUnavailable, DalveLioToastType.ServerAccessUnavailable);
                }
                else
                {
                    toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, Config.ToastIconForUnknownError, DalveLioToastType.UnknownError);
                }
            }
            else if (e.App.InstallStatus.IsInstallFailed())
            {
                toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, Config.ToastIconForUnknownError, DalveLioToastType.UnknownError);
            }
        });
    }

    private void InstallerHub_AppInstalled(object? sender, AppInstalledArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            log.LogDebug($"e.App.IconLocalPath:{e.App.DefaultToastIconLocalPath}");

            if (e.IsInstall)
            {
                toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, e.App.DefaultToastIconLocalPath, DalveLioToastType.InstallationCompleted);
            }
            else if (e.IsUpdate)
            {
                toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, e.App.DefaultToastIconLocalPath, DalveLioToastType.UpdateCompleted);
            }
            else if (e.IsRepair)
            {
                toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, e.App.DefaultToastIconLocalPath, DalveLioToastType.RepairCompleted);
            }

            // An app needing a restart is not auto-launched; it becomes the pending reboot app
            // only if none is pending yet.
            if (e.App.InstallerErrorCode == InstallerErrorCodes.RestartRequired)
            {
                if (needRebootApp == null)
                {
                    needRebootApp = e.App;
                }
            }
            else
            {
                AddPendingAutoLaunchApp(e.App);
            }

            // Launching is tried before the reboot check; both methods do nothing while the hub
            // still lists installing apps.
            TryLaunchPendingAppsIfAllInstallationsFinished();
            ShowRebootPopupIfNeeded();
        });
    }

    private void InstallerHub_AppLaunched(object? sender, AppLaunchedArgs e)
    {
    }

    private void InstallerHub_AppUninstalled(object? sender, AppUninstalledArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The uninstall icon is read from the cache folder stored in the application
            // properties; for internal name "foo" the path ends in "foo_toast_uninstall.png".
            string toastIconPath = Path.Combine(Application.Current.Properties["AppIconCachePath"].ToString(), $"{e.App.InternalName}_toast_uninstall.png");
            toastNotificationHelper.SendToastNotification(e.App.PublicName, e.App.InternalName, toastIconPath, DalveLioToastType.UninstallationCompleted);

            if (e.App.InstallerErrorCode == InstallerErrorCodes.RestartRequired
                && needRebootApp == null)
            {
                needRebootApp = e.App;
            }

            ShowRebootPopupIfNeeded();
        });
    }

    private void InstallerHub_InstallingAppRemoved(object? sender, InstallingAppRemovedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            TryLaunchPendingAppsIfAllInstallationsFinished();

            var installStatus = e.App.InstallStatus;

            // A restart is offered when an install leaves the list, except when the user cancelled
            // or skipped it.
            if (needRebootApp != null
                && installStatus != InstallStatus.UserCanceled
                && installStatus != InstallStatus.UserSkipped)
            {
                ShowRebootPopupIfNeeded();
            }
        });
    }

    private void InstallerHub_IxtelinDeviceConnected(object? sender, IxtelinDeviceEventArgs args)
    {
    }

    private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        if (e.Argument == null)
        {
            return;
        }

        // Buttons carry the action type name as key, so the checks below run in order and the
        // first matching key wins. RestartLater and UnknownClose match none of them and do
        // nothing.
        ToastArguments args = ToastArguments.Parse(e.Argument);

        if (args.Contains(DalveLioToastActionType.Restart.ToString()))
        {
            // Restart reboots without reading the app name stored with the key.
            installerHub.Reboot();
            return;
        }

        if (args.Contains(DalveLioToastActionType.NetworkRetry.ToString()))
        {
            string appInternalName = args.Get(DalveLioToastActionType.NetworkRetry.ToString());
            // The returned task is not awaited, so the handler returns as soon as the install has
            // been started.
            installerHub.InstallAsync(appInternalName);
            return;
        }

        if (args.Contains(DalveLioToastActionType.NetworkCancelInstall.ToString()))
        {
            string appInernalname = args.Get(DalveLioToastActionType.NetworkCancelInstall.ToString());
            installerHub.Cancel(appInernalname);
            return;
        }

        if (args.Contains(DalveLioToastActionType.UnknownRetry.ToString()))
        {
            string appInternalName = args.Get(DalveLioToastActionType.UnknownRetry.ToString());
            installerHub.InstallAsync(appInternalName);
        }
    }

    /// <summary>
    /// Returns while no reboot is pending or any app is still installing, so the restart prompt
    /// waits for the last installation to end. needRebootApp is cleared before the await, so events
    /// handled while the popup is open cannot trigger a second toast and popup for the same app.
    /// The restart toast appears only if the main window is inactive, while the popup is shown
    /// either way; a true result from it reboots the machine.
    /// </summary>
    private async void ShowRebootPopupIfNeeded()
    {
        var app = needRebootApp;
        if (app == null)
        {
            return;
        }

        if (installerHub.GetInstallingApps().Count > 0)
        {
            return;
        }

        needRebootApp = null;

        toastNotificationHelper.SendToastNotification(app.PublicName, app.InternalName, Config.ToastIconForRestartRequired, DalveLioToastType.RestartRequired);

        if (await popupService.ShowGreenRestartRequiredAsync())
        {
            installerHub.Reboot();
        }
    }

    private void HandleRetry()
    {
    }

    public static Version GetAsmVersion()
    {
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        return new Version(fileVersionInfo.FileVersion);
    }

    async Task SendBigData(IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod ixtelinEventPromoteMethod, string appInternalName)
    {
        await BigDataHelper.SendBigData(log, kinesisBigDataClient, startupOptions, ixtelinEventCategory, ixtelinEventAction, ixtelinEventPromoteMethod, appInternalName);
    }

    /// <summary>
    /// Ignores null apps and apps without an internal name, and skips an app whose name already
    /// appears in any letter case, keeping the first one added.
    /// </summary>
    private void AddPendingAutoLaunchApp(IxtelinLocalApp? app)
    {
        if (app == null || string.IsNullOrEmpty(app.InternalName))
        {
            return;
        }

        foreach (var pendingApp in pendingAutoLaunchApps)
        {
            if (string.Equals(pendingApp.InternalName, app.InternalName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        pendingAutoLaunchApps.Add(app);
    }

    /// <summary>
    /// Acts only when there is something queued and no installation is running; until then the
    /// queue is kept for a later event.
    /// </summary>
    private void TryLaunchPendingAppsIfAllInstallationsFinished()
    {
        if (pendingAutoLaunchApps.Count == 0)
        {
            return;
        }

        if (installerHub.GetInstallingApps().Count > 0)
        {
            return;
        }

        // If the notification check or the startup option refuses auto-launch, the queue is
        // emptied, so those apps are not launched by a later call either.
        if (!Win32.IsAppropriateToSendNotification(log))
        {
            log.LogInformation("Not appropriate to send notification, skip auto launch.");
            pendingAutoLaunchApps.Clear();
            return;
        }

        if (!startupOptions.IsAutoLaunchAfterInstall)
        {
            log.LogInformation("Auto launch is disabled in startup options, skip auto launch.");
            pendingAutoLaunchApps.Clear();
            return;
        }

        log.LogInformation("Try to auto launch apps after installation, pendingAutoLaunchApps count: {0}", pendingAutoLaunchApps.Count);

        // The list is copied and cleared before launching, so each queued app is launched once and
        // the loop does not walk the same list it empties.
        var pendingApps = new List<IxtelinLocalApp>(pendingAutoLaunchApps);
        pendingAutoLaunchApps.Clear();

        foreach (var app in pendingApps)
        {
            installerHub.Launch(app.InternalName);

            var promoteMethod = BigDataHelper.GetPromoteMethod(app.InternalName, startupOptions.AppInternalName);

            // The usage event is filed under Launcher when the launched app is the one named in
            // the startup options, compared case-insensitively, and under OtherApp otherwise; the
            // send is not awaited.
            if (string.Equals(app.InternalName, startupOptions.AppInternalName, StringComparison.OrdinalIgnoreCase))
            {
                SendBigData(IxtelinEventCategory.Launcher, IxtelinEventAction.Launch, promoteMethod, app.InternalName);
            }
            else
            {
                SendBigData(IxtelinEventCategory.OtherApp, IxtelinEventAction.Launch, promoteMethod, app.InternalName);
            }
        }
    }
}
