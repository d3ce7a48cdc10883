using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveLio.Hub;
using DalveLio.UI.Navigation;
using DalveLio.UI.View.Pages;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The main page: switches its frame between the install and the uninstall page. The top bar
/// (auto-launch switch, installing-apps dropdown) binds to MainWindowViewModel.
/// </summary>
public class MainPageViewModel : ObservableObject
{
    private readonly IMainNavigationService mainNavigationService;
    private readonly StartupOption startupOptions;
    private Type currentPageType;

    public MainPageViewModel(IMainNavigationService mainNavigationService,
        StartupOption startupOptions,
        MainWindowViewModel mainWindowViewModel)
    {
        this.mainNavigationService = mainNavigationService;
        this.startupOptions = startupOptions;
        MainWindowViewModel = mainWindowViewModel;

        ShowInstallPageCommand = new RelayCommand(() => ShowPage(typeof(InstallPage)));
        ShowUninstallPageCommand = new RelayCommand(() => ShowPage(typeof(UninstallPage)));
    }

    public MainWindowViewModel MainWindowViewModel { get; }

    public RelayCommand ShowInstallPageCommand { get; }

    public RelayCommand ShowUninstallPageCommand { get; }

    /// <summary>
    /// A start from an app's uninstall entry (-uninstall) opens the uninstall page, any other
    /// start the install page.
    /// </summary>
    public void ShowFirstPage()
    {
        ShowPage(startupOptions.IsUninstall ? typeof(UninstallPage) : typeof(InstallPage));
    }

    /// <summary>
    /// The page already shown is not created again.
    /// </summary>
    private void ShowPage(Type pageType)
    {
        if (currentPageType == pageType)
        {
            return;
        }

        currentPageType = pageType;
        mainNavigationService.Navigate(pageType, null);
    }
}
