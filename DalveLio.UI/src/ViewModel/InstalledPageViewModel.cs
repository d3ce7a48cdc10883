/*
 * Keeps the uninstall page's list of installed apps in step with the hub while the page is active.
 * Activation loads the catalogue, fills InstalledApps from the hub's installed apps, then
 * subscribes to three hub events; deactivation removes those handlers and deactivates every item.
 * Each hub event is moved onto the dispatcher before it touches the list. Update and repair mark
 * the app in the shared record, which the install-finished handler reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI.Error;
using DalveLio.UI.Language.Service;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The uninstall page: the installed catalogue apps, each with update, repair, uninstall and
/// launch. Update and repair are recorded in UpdateRepairRecordService, so that their end is
/// told in the window (the toast stays away while the window is active).
/// </summary>
public class InstalledPageViewModel : ObservableRecipient
{
    private readonly ILogger log;
    private readonly IInstallerHub installerHub;
    private readonly IPopupService popupService;
    private readonly KinesisBigDataClient kinesisBigDataClient;
    private readonly StartupOption startupOptions;
    private readonly UpdateRepairRecordService updateRepairRecordService;
    private readonly ITransientNotificationService transientNotificationService;
    /// <summary>
    /// The catalogue from the last successful load. AddInstalledApp matches installed apps against
    /// it, so it must be set before the hub's list is read or its events are handled; until then it
    /// is empty and nothing is listed.
    /// </summary>
    private List<IxtelinServerApp> serverApps = new();

    public InstalledPageViewModel(ILogger log,
        IInstallerHub installerHub,
        IPopupService popupService,
        KinesisBigDataClient kinesisBigDataClient,
        StartupOption startupOptions,
        UpdateRepairRecordService updateRepairRecordService,
        ITransientNotificationService transientNotificationService)
    {
        this.log = log;
        this.installerHub = installerHub;
        this.popupService = popupService;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
        this.updateRepairRecordService = updateRepairRecordService;
        this.transientNotificationService = transientNotificationService;

        UninstallCommand = new AsyncRelayCommand<InstallPageSelectedAppViewModel>(Uninstall);
        UpdateCommand = new RelayCommand<InstallPageSelectedAppViewModel>(Update);
        RepairCommand = new AsyncRelayCommand<InstallPageSelectedAppViewModel>(Repair);
    }

    /// <summary>
    /// Bound to the page and changed only on the dispatcher, by activation and by the queued hub
    /// handlers.
    /// </summary>
    public ObservableCollection<InstallPageSelectedAppViewModel> InstalledApps { get; } = new();

    public AsyncRelayCommand<InstallPageSelectedAppViewModel> UninstallCommand { get; }

    public RelayCommand<InstallPageSelectedAppViewModel> UpdateCommand { get; }

    public AsyncRelayCommand<InstallPageSelectedAppViewModel> RepairCommand { get; }

    /// <summary>
    /// The installed apps come newest first, as the hub gives them; an installed app that is not
    /// in the catalogue is not listed.
    /// </summary>
    protected override async void OnActivated()
    {
        base.OnActivated();

        // Same retry loop as the install page: null means the user cancelled the
        // server-unavailable popup.
        var loadedServerApps = await InstallPageViewModel.LoadServerAppsAsync(installerHub, popupService, startupOptions, log);
        // The page may have been unloaded while the load or its popup was pending; returning here
        // keeps handlers from being attached after OnDeactivated has already run.
        if (loadedServerApps == null || !IsActive)
        {
            return;
        }

        serverApps = loadedServerApps;
        // The snapshot comes before the subscriptions; the duplicate check in AddInstalledApp
        // keeps a repeated activation or added event from listing an app twice.
        installerHub.GetInstalledApps().ForEach(AddInstalledApp);

        installerHub.InstalledAppAdded += InstallerHub_InstalledAppAdded;
        installerHub.InstalledAppRemoved += InstallerHub_InstalledAppRemoved;
        installerHub.AppInstalled += InstallerHub_AppInstalled;
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();

        // The same method groups are removed, so the handlers added in OnActivated come off;
        // without this the hub would keep changing this list after the page is gone.
        installerHub.InstalledAppAdded -= InstallerHub_InstalledAppAdded;
        installerHub.InstalledAppRemoved -= InstallerHub_InstalledAppRemoved;
        installerHub.AppInstalled -= InstallerHub_AppInstalled;

        foreach (var app in InstalledApps)
        {
            app.IsActive = false;
        }
    }

    private void AddInstalledApp(IxtelinLocalApp installedApp)
    {
        var serverApp = serverApps.FirstOrDefault(x => x.AppInternalName == installedApp.InternalName);
        // The name comparison is exact and case-sensitive. An installed app with no catalogue
        // entry of the same name is skipped, as is one already listed.
        if (serverApp != null && !InstalledApps.Any(x => x.ServerApp.AppInternalName == installedApp.InternalName))
        {
            InstalledApps.Add(InstallPageViewModel.CreateAppViewModel(serverApp, installerHub, log, popupService, kinesisBigDataClient, startupOptions));
        }
    }

    private void InstallerHub_InstalledAppAdded(object sender, InstalledAppAddedArgs e)
    {
        // The handler only queues the work on the dispatcher, because a bound ObservableCollection
        // must be changed on the UI thread.
        Application.Current.Dispatcher.InvokeAsync(() => AddInstalledApp(e.App));
    }

    private void InstallerHub_InstalledAppRemoved(object sender, InstalledAppRemovedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var app = InstalledApps.FirstOrDefault(x => x.ServerApp.AppInternalName == e.App.InternalName);
            if (app != null)
            {
                // Deactivated before removal so the dropped item stops following the hub.
                app.IsActive = false;
                InstalledApps.Remove(app);
            }
        });
    }

    /// <summary>
    /// Tells the end of an update or repair started on this page, once.
    /// </summary>
    private void InstallerHub_AppInstalled(object sender, AppInstalledArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var record = updateRepairRecordService.UpdateRepairRecord;
            // Only an update or repair marked true in the record counts; a plain install, or one
            // not started on this page, shows nothing. Removing the entry makes the notice appear
            // once.
            if ((e.IsUpdate || e.IsRepair) && record.TryGetValue(e.App.InternalName, out bool isRecorded) && isRecorded)
            {
                record.Remove(e.App.InternalName);
                var app = InstalledApps.FirstOrDefault(x => x.ServerApp.AppInternalName == e.App.InternalName);
                string messageKey = e.IsUpdate ? "Toast_Notification_Update_Completed_Message" : "Toast_Notification_Repair_Completed_Message";
                // If the app is no longer listed, the empty image stands in for its icon; the
                // message text takes the app's public name.
                transientNotificationService.Push(app?.AppIcon ?? Resources.Images.ImageUris.Empty, LanguageService.GetText(messageKey, TextCases.Original, e.App.PublicName));
            }
        });
    }

    /// <summary>
    /// The feedback popup asks first; its reason is cached for the hub's uninstall event.
    /// Cancel leaves the app installed.
    /// </summary>
    private async Task Uninstall(InstallPageSelectedAppViewModel app)
    {
        try
        {
            // The hub uninstalls only when the popup answers true; a failure of either the popup
            // or the uninstall is logged, not shown.
            if (await popupService.ShowUninstallFeedbackAsync(new List<IxtelinServerApp> { app.ServerApp }))
            {
                await installerHub.Uninstall(app.ServerApp.AppInternalName);
            }
        }
        catch (Exception ex)
        {
            log?.LogError(ex, "Uninstall failed.");
        }
    }

    /// <summary>
    /// The app's own Update runs the disk check and the cross-version warning.
    /// </summary>
    private void Update(InstallPageSelectedAppViewModel app)
    {
        // Marked before the update starts, so the AppInstalled handler can recognise its end.
        updateRepairRecordService.UpdateRepairRecord[app.ServerApp.AppInternalName] = true;
        app.Update();
    }

    private async Task Repair(InstallPageSelectedAppViewModel app)
    {
        try
        {
            // Marked before the repair starts, which runs with the startup options' offline flag.
            updateRepairRecordService.UpdateRepairRecord[app.ServerApp.AppInternalName] = true;
            await installerHub.RepairAsync(app.ServerApp.AppInternalName, startupOptions.IsOfflineMode);
        }
        catch (Exception ex)
        {
            log?.LogError(ex, "Repair failed.");
        }
    }
}
