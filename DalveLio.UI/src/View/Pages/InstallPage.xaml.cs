using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View.Pages;

/// <summary>
/// The catalogue and the selected app's detail. The view model follows the hub only while the
/// page is shown.
/// </summary>
public partial class InstallPage : UserControl
{
    private readonly InstallPageViewModel installPageViewModel;

    public InstallPage(InstallPageViewModel installPageViewModel)
    {
        InitializeComponent();

        DataContext = installPageViewModel;
        this.installPageViewModel = installPageViewModel;

        Loaded += InstallPage_Loaded;
        Unloaded += InstallPage_Unloaded;
    }

    private void InstallPage_Loaded(object sender, RoutedEventArgs e)
    {
        installPageViewModel.IsActive = true;
    }

    private void InstallPage_Unloaded(object sender, RoutedEventArgs e)
    {
        installPageViewModel.IsActive = false;
    }
}
