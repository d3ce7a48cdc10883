using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Hub;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The installing-apps dropdown of the main page: the apps in the hub's queue (installs, updates,
/// repairs, uninstalls) and, below them, the apps installed since the window opened. Follows the
/// hub while active (MainWindowViewModel activates it).
/// </summary>
public class InstallingAppListDropdownViewModel : ObservableRecipient
{
    private readonly ILogger log;
    private readonly IInstallerHub installerHub;

    public InstallingAppListDropdownViewModel(ILogger log, IInstallerHub installerHub)
    {
        this.log = log;
        this.installerHub = installerHub;
    }

    public ObservableCollection<InstallingAppListDropdownItemViewModel> InstallingApps { get; } = new();

    public ObservableCollection<InstallingAppListDropdownItemViewModel> InstalledApps { get; } = new();

    protected override void OnActivated()
    {
        base.OnActivated();

        InstallingApps.Clear();
        installerHub.GetInstallingApps().ForEach(AddInstallingApp);

        installerHub.InstallingAppAdded += InstallerHub_InstallingAppAdded;
        installerHub.InstallingAppRemoved += InstallerHub_InstallingAppRemoved;
        installerHub.AppInstallStatusChanged += InstallerHub_AppInstallStatusChanged;
        installerHub.AppInstallProgressChanged += InstallerHub_AppInstallProgressChanged;
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();

        installerHub.InstallingAppAdded -= InstallerHub_InstallingAppAdded;
        installerHub.InstallingAppRemoved -= InstallerHub_InstallingAppRemoved;
        installerHub.AppInstallStatusChanged -= InstallerHub_AppInstallStatusChanged;
        installerHub.AppInstallProgressChanged -= InstallerHub_AppInstallProgressChanged;
    }

    /// <summary>
    /// An app queued again (e.g. uninstalled after it was installed here) leaves the installed
    /// list.
    /// </summary>
    private void AddInstallingApp(IxtelinLocalApp app)
    {
        var installedItem = FindItem(InstalledApps, app);
        if (installedItem != null)
        {
            InstalledApps.Remove(installedItem);
        }

        if (FindItem(InstallingApps, app) == null)
        {
            InstallingApps.Add(new InstallingAppListDropdownItemViewModel(log, installerHub, app));
        }
    }

    private static InstallingAppListDropdownItemViewModel FindItem(ObservableCollection<InstallingAppListDropdownItemViewModel> items, IxtelinLocalApp app)
    {
        return items.FirstOrDefault(x => x.App.InternalName == app.InternalName);
    }

    // Hub events come from worker threads; the lists are bound, so they change on the dispatcher.
    private void InstallerHub_InstallingAppAdded(object sender, InstallingAppAddedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() => AddInstallingApp(e.App));
    }

    /// <summary>
    /// A finished install or update moves to the installed list; a cancelled job or an uninstall
    /// just leaves.
    /// </summary>
    private void InstallerHub_InstallingAppRemoved(object sender, InstallingAppRemovedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var item = FindItem(InstallingApps, e.App);
            if (item == null)
            {
                return;
            }

            InstallingApps.Remove(item);
            if (e.App.InstallStatus.IsReadyToLaunch())
            {
                item.Refresh();
                InstalledApps.Insert(0, item);
            }
        });
    }

    private void InstallerHub_AppInstallStatusChanged(object sender, AppInstallStatusChangedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() => FindItem(InstallingApps, e.App)?.Refresh());
    }

    private void InstallerHub_AppInstallProgressChanged(object sender, AppInstallProgressChangedArgs e)
    {
        Application.Current.Dispatcher.InvokeAsync(() => FindItem(InstallingApps, e.App)?.Refresh());
    }
}
