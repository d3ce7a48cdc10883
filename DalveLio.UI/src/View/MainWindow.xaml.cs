using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI.Error;
using DalveLio.UI.Message;
using DalveLio.UI.Navigation;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View;

/// <summary>
/// The shell: MainFrame shows the pages (ITopNavigationService), DialogFrame the popups
/// (IDialogService), NotificationPanel the transient notifications. Pages and dialogs come from
/// the service provider, and the window answers AppExitRequestMessage.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IInstallerHub installerHub;
    private readonly IPopupService popupService;

    public MainWindow(MainWindowViewModel mainWindowViewModel,
        IInstallerHub installerHub,
        IPopupService popupService,
        TopNavigationServiceWrapper topNavigationServiceWrapper,
        DialogServiceWrapper dialogServiceWrapper,
        TransientNotificationServiceWrapper transientNotificationServiceWrapper)
    {
        InitializeComponent();

        DataContext = mainWindowViewModel;
        this.installerHub = installerHub;
        this.popupService = popupService;

        MainFrame.CreatePageDelegate = CreatePage;
        MainFrame.ChangeCurrentPageParameterDelegate = ChangePageParameter;
        DialogFrame.CreateDialogContentDelegate = CreateDialogContent;
        topNavigationServiceWrapper.Frame = MainFrame;
        dialogServiceWrapper.DialogFrame = DialogFrame;
        transientNotificationServiceWrapper.NotificationPanel = NotificationPanel;

        // The window lives as long as the app, so a strong registration is kept for good.
        StrongReferenceMessenger.Default.Register<AppExitRequestMessage>(this, (recipient, message) => message.Reply(ConfirmExitAsync()));
    }

    public void Navigate(Type pageType, object parameter, bool isUseAnimation)
    {
        MainFrame.Navigate(pageType, parameter, IxtelinControls.IxtelinFrameTransitionDirections.Forward, isUseAnimation);
    }

    /// <summary>
    /// The create delegate of every page frame (the main page's frame takes it too): the page
    /// comes from the service provider and gets its parameter before it is shown.
    /// </summary>
    public static object CreatePage(Type pageType, object parameter)
    {
        var page = UIStarter.Services.GetRequiredService(pageType);
        ChangePageParameter(page, parameter);
        return page;
    }

    public static void ChangePageParameter(object page, object parameter)
    {
        if (page is ICanReceiveNavigationParameter receiver)
        {
            receiver.NavigationParameter = parameter;
        }
    }

    /// <summary>
    /// The dialog gets its parameter, and its close callback closes it in the dialog frame with
    /// the result it gives, which ShowDialogAsync then returns.
    /// </summary>
    private object CreateDialogContent(Type dialogType, object parameter)
    {
        var dialogContent = UIStarter.Services.GetRequiredService(dialogType);
        if (dialogContent is ICanRecieveDialogParameter receiver)
        {
            receiver.DialogParameter = parameter;
        }
        if (dialogContent is ICanCloseDialog closable)
        {
            closable.CloseDialogCallback = result => _ = DialogFrame.CloseDialogAsync(dialogContent, result);
        }
        return dialogContent;
    }

    /// <summary>
    /// Exiting during the install step rolls that install back, exiting while apps only download
    /// stops them: each asks first with its red popup. With nothing installing the answer is yes.
    /// </summary>
    private async Task<bool> ConfirmExitAsync()
    {
        var installingApps = installerHub.GetInstallingApps();
        if (installingApps.Count == 0)
        {
            return true;
        }
        if (installingApps.Any(x => x.InstallStatus.IsInstalling()))
        {
            return await popupService.ShowRedExitRollbackAsync();
        }
        return await popupService.ShowRedExitWarningAsync();
    }
}
