/*
 * A splash page bound to a SplashLicenseViewModel. Clicking its text run opens the license page
 * link as the logged-in user without elevation.
 */
using DalveLio.Core.Common;
using DalveLio.Core.Install;
using DalveLio.UI.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalveLio.UI.View;

/// <summary>
/// SplashLicensePage.xaml 的交互逻辑
/// </summary>
public partial class SplashLicensePage : UserControl
{
    public SplashLicensePage(SplashLicenseViewModel splashLicenseViewModel)
    {
        InitializeComponent();

        DataContext = splashLicenseViewModel;
    }

    private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.IxtelinLicensePageLink);
    }
}
