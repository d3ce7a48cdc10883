using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View.Pages;

/// <summary>
/// The installed apps. The view model follows the hub only while the page is shown.
/// </summary>
public partial class UninstallPage : UserControl
{
    private readonly InstalledPageViewModel installedPageViewModel;

    public UninstallPage(InstalledPageViewModel installedPageViewModel)
    {
        InitializeComponent();

        DataContext = installedPageViewModel;
        this.installedPageViewModel = installedPageViewModel;

        Loaded += UninstallPage_Loaded;
        Unloaded += UninstallPage_Unloaded;
    }

    private void UninstallPage_Loaded(object sender, RoutedEventArgs e)
    {
        installedPageViewModel.IsActive = true;
    }

    private void UninstallPage_Unloaded(object sender, RoutedEventArgs e)
    {
        installedPageViewModel.IsActive = false;
    }
}
