using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveLio.UI.Navigation;
using DalveLio.UI.View.Pages;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The page shown when the installer was started for a detected device (-showdevice). It holds the
/// licence text too, so continuing goes straight on to the main page.
/// </summary>
public class SplashDeviceViewModel : ObservableObject
{
    private readonly ITopNavigationService topNavigationService;

    public SplashDeviceViewModel(ITopNavigationService topNavigationService)
    {
        this.topNavigationService = topNavigationService;

        ContinueCommand = new RelayCommand(Continue);
    }

    public RelayCommand ContinueCommand { get; }

    private void Continue()
    {
        topNavigationService.Navigate(typeof(MainPage), null);
    }
}
