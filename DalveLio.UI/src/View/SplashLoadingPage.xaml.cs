/*
 * A splash loading page whose only logic sets its DataContext to the injected
 * SplashLoadingViewModel.
 */
using DalveLio.UI.ViewModel;
using System.Windows.Controls;

namespace DalveLio.UI.View;

/// <summary>
/// SplashLoadingPage.xaml 的交互逻辑
/// </summary>
public partial class SplashLoadingPage : UserControl
{
    public SplashLoadingPage(SplashLoadingViewModel splashLoadingViewModel)
    {
        InitializeComponent();

        DataContext = splashLoadingViewModel;
    }
}
