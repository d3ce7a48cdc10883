/*
 * A splash page bound to a SplashDeviceViewModel. Clicking a text run opens the license page link
 * as the logged-in user without elevation. The close button asks permission to exit before it
 * shuts the application down.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using DalveLio.Core.Common;
using DalveLio.Core.Install;
using DalveLio.UI.Message;
using DalveLio.UI.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalveLio.UI.View;

/// <summary>
/// SplashDevicePage.xaml 的交互逻辑
/// </summary>
public partial class SplashDevicePage : UserControl
{
    public SplashDevicePage(SplashDeviceViewModel splashDeviceViewModel)
    {
        InitializeComponent();

        DataContext = splashDeviceViewModel;
    }

    private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinLicensePageLink);
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // If no recipient replied to the exit request, the app exits at once; otherwise it awaits
        // the reply, where true means exit.
        AppExitRequestMessage appExitRequestMessage = StrongReferenceMessenger.Default.Send(new AppExitRequestMessage());
        bool isExit = appExitRequestMessage == null || !appExitRequestMessage.HasReceivedResponse;
        if (!isExit)
        {
            isExit = await appExitRequestMessage.Response;
        }
        if (isExit)
        {
            ExitApp();
        }
    }


    private void ExitApp()
    {
        // Toast notification registration is removed before Shutdown(0) ends the application with
        // exit code 0.
        ToastNotificationManagerCompat.Uninstall();
        Application.Current.Shutdown(0);
    }
}
