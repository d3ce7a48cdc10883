using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using DalveLio.Hub;
using DalveLio.UI.Error;
using DalveLio.UI.Navigation;
using DalveLio.UI.View;
using DalveLio.UI.View.Pages;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// The first page of the window. It loads the catalogue and scans the machine for the catalogue's
/// installed apps, then goes on: an uninstall to the main page, a start for a detected device to
/// the device page, any other start to the licence page. A failed load shows its error popup:
/// Continue tries again, Cancel exits.
/// </summary>
public class SplashLoadingViewModel : ObservableObject
{
    private readonly ILogger log;
    private readonly IInstallerHub installerHub;
    private readonly StartupOption startupOptions;
    private readonly ITopNavigationService topNavigationService;
    private readonly IPopupService popupService;

    public SplashLoadingViewModel(ILogger log,
        IInstallerHub installerHub,
        StartupOption startupOptions,
        ITopNavigationService topNavigationService,
        IPopupService popupService)
    {
        this.log = log;
        this.installerHub = installerHub;
        this.startupOptions = startupOptions;
        this.topNavigationService = topNavigationService;
        this.popupService = popupService;

        // The page creates this view model while the window navigates to it, so loading starts
        // with the page.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Lets the navigation that is creating the page finish first; a navigation started while
        // it runs would be dropped by the frame.
        await Task.Yield();

        while (true)
        {
            try
            {
                // Also corrects startupOptions.AppInternalName through the catalogue's aliases,
                // which the pages read.
                await installerHub.GetServerAppsAsync(startupOptions, startupOptions.IsOfflineMode, startupOptions.Culture);
                await installerHub.ScanAsync(startupOptions.IsOfflineMode, startupOptions.Culture);
                break;
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
                if (!await ShowLoadErrorAsync(ex))
                {
                    ToastNotificationManagerCompat.Uninstall();
                    Application.Current.Shutdown(0);
                    return;
                }
            }
        }

        _ = StartDetectManagerAsync();

        if (startupOptions.IsUninstall)
        {
            topNavigationService.Navigate(typeof(MainPage), null);
        }
        else if (startupOptions.ShowDevice)
        {
            topNavigationService.Navigate(typeof(SplashDevicePage), null);
        }
        else
        {
            topNavigationService.Navigate(typeof(SplashLicensePage), null);
        }
    }

    /// <summary>
    /// An HTTP timeout ends in TaskCanceledException, a server that can't be reached in
    /// HttpRequestException; anything else is an unknown error.
    /// </summary>
    private Task<bool> ShowLoadErrorAsync(Exception ex)
    {
        if (ex is TaskCanceledException)
        {
            return popupService.ShowYellowUnexpectedTimeoutAsync();
        }
        if (ex is HttpRequestException)
        {
            return popupService.ShowYellowServerUnavailableAsync(startupOptions.ShowDevice);
        }
        return popupService.ShowYellowUnknownErrorAsync(null);
    }

    /// <summary>
    /// Fetches the newest detect manager, then starts it, so devices plugged in while the window
    /// is open raise the hub's device events. A failure here is only logged: the window works
    /// without it.
    /// </summary>
    private async Task StartDetectManagerAsync()
    {
        try
        {
            await installerHub.GetLatestDetectManagerAsync(default, startupOptions.IsDMQa, startupOptions.IsDMStaging);
            await installerHub.InitDetectManager();
        }
        catch (Exception ex)
        {
            log.LogError(ex.ToString());
        }
    }
}
