using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Toolkit.Uwp.Notifications;
using DalveLio.UI.Message;
using DalveLio.UI.Navigation;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View.Pages;

/// <summary>
/// The page after the splash pages: its own frame shows the install or the uninstall page, the
/// top bar holds the auto-launch switch and the installing-apps dropdown.
/// </summary>
public partial class MainPage : UserControl
{
    private readonly MainPageViewModel mainPageViewModel;

    public MainPage(MainPageViewModel mainPageViewModel, MainNavigationServiceWrapper mainNavigationServiceWrapper)
    {
        InitializeComponent();

        DataContext = mainPageViewModel;
        this.mainPageViewModel = mainPageViewModel;

        Frame.CreatePageDelegate = MainWindow.CreatePage;
        Frame.ChangeCurrentPageParameterDelegate = MainWindow.ChangePageParameter;
        mainNavigationServiceWrapper.Frame = Frame;

        // An item of the dropdown asks for the dropdown to close, e.g. after it launched its app.
        InstallingAppListDropdown.AddHandler(IxtelinControls.Popup.ClosePopupEvent, new RoutedEventHandler(InstallingAppListDropdown_ClosePopup));

        Loaded += MainPage_Loaded;
    }

    /// <summary>
    /// The frame shows nothing before its template exists, so the first sub-page waits for Loaded.
    /// </summary>
    private void MainPage_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= MainPage_Loaded;
        mainPageViewModel.ShowFirstPage();
    }

    private void InstallingAppListDropdown_ClosePopup(object sender, RoutedEventArgs e)
    {
        InstallingAppListButton.IsChecked = false;
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        AppExitRequestMessage appExitRequestMessage = StrongReferenceMessenger.Default.Send(new AppExitRequestMessage());
        // Without a reply the app quits without asking; otherwise the awaited answer decides.
        bool isExit = appExitRequestMessage == null || !appExitRequestMessage.HasReceivedResponse;
        if (!isExit)
        {
            isExit = await appExitRequestMessage.Response;
        }
        if (isExit)
        {
            ToastNotificationManagerCompat.Uninstall();
            Application.Current.Shutdown(0);
        }
    }
}
