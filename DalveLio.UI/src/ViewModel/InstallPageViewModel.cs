using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI.Error;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The install page: the catalogue, one InstallPageSelectedAppViewModel per app (the list items
/// and the detail of the selected one), active while the page is shown.
/// </summary>
public class InstallPageViewModel : ObservableRecipient
{
    private readonly ILogger log;
    private readonly IInstallerHub installerHub;
    private readonly IPopupService popupService;
    private readonly KinesisBigDataClient kinesisBigDataClient;
    private readonly StartupOption startupOptions;
    private List<InstallPageSelectedAppViewModel> apps = new();
    private InstallPageSelectedAppViewModel selectedApp;

    public InstallPageViewModel(ILogger log,
        IInstallerHub installerHub,
        IPopupService popupService,
        KinesisBigDataClient kinesisBigDataClient,
        StartupOption startupOptions)
    {
        this.log = log;
        this.installerHub = installerHub;
        this.popupService = popupService;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
    }

    public List<InstallPageSelectedAppViewModel> Apps
    {
        get => apps;
        private set => SetProperty(ref apps, value);
    }

    public InstallPageSelectedAppViewModel SelectedApp
    {
        get => selectedApp;
        set => SetProperty(ref selectedApp, value);
    }

    /// <summary>
    /// Loads the catalogue in its display order and selects the app the installer was started
    /// for, else the first one.
    /// </summary>
    protected override async void OnActivated()
    {
        base.OnActivated();

        var serverApps = await LoadServerAppsAsync(installerHub, popupService, startupOptions, log);
        if (serverApps == null || !IsActive)
        {
            return;
        }

        var appViewModels = serverApps.OrderBy(x => x.Metadata?.AppDisplaySequence ?? 0)
            .Select(x => CreateAppViewModel(x, installerHub, log, popupService, kinesisBigDataClient, startupOptions))
            .ToList();
        Apps = appViewModels;
        SelectedApp = appViewModels.FirstOrDefault(x => string.Equals(x.ServerApp.AppInternalName, startupOptions.AppInternalName, StringComparison.OrdinalIgnoreCase))
            ?? appViewModels.FirstOrDefault();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        Apps.ForEach(x => x.IsActive = false);
    }

    /// <summary>
    /// The catalogue from the hub. A failed load shows its error popup: Continue tries again,
    /// Cancel gives null.
    /// </summary>
    internal static async Task<List<IxtelinServerApp>> LoadServerAppsAsync(IInstallerHub installerHub, IPopupService popupService, StartupOption startupOptions, ILogger log)
    {
        while (true)
        {
            try
            {
                return await installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, startupOptions.Culture);
            }
            catch (Exception ex)
            {
                log?.LogError(ex.ToString());
                if (!await popupService.ShowYellowServerUnavailableAsync(startupOptions.ShowDevice))
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// An active view model for one catalogue app; it follows the hub's events for that app until
    /// it is deactivated.
    /// </summary>
    internal static InstallPageSelectedAppViewModel CreateAppViewModel(IxtelinServerApp serverApp, IInstallerHub installerHub, ILogger log, IPopupService popupService, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions)
    {
        var appViewModel = new InstallPageSelectedAppViewModel(installerHub, log, popupService, kinesisBigDataClient, startupOptions)
        {
            ServerApp = serverApp,
        };
        appViewModel.IsActive = true;
        return appViewModel;
    }
}
