/*
 * View model of the licence page, built on the same top navigation service the loading page used
 * to reach it, so accepting puts MainPage in the licence page's place; the acceptance itself is
 * not stored anywhere.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveLio.UI.Navigation;
using DalveLio.UI.View.Pages;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The licence page: accepting goes on to the main page.
/// </summary>
public class SplashLicenseViewModel : ObservableObject
{
    private readonly ITopNavigationService topNavigationService;

    public SplashLicenseViewModel(ITopNavigationService topNavigationService)
    {
        this.topNavigationService = topNavigationService;

        AcceptCommand = new RelayCommand(Accept);
    }

    public RelayCommand AcceptCommand { get; }

    private void Accept()
    {
        topNavigationService.Navigate(typeof(MainPage), null);
    }
}
