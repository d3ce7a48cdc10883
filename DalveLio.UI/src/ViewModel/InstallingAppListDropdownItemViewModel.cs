using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI.Language.Service;

namespace DalveLio.UI.ViewModel;

/// <summary>
/// One app of the installing-apps dropdown. It reads the hub's live record of the app, so Refresh
/// is all a status or progress change needs. The one function button pauses, resumes, retries or
/// launches, as the state allows.
/// </summary>
public class InstallingAppListDropdownItemViewModel : ObservableObject
{
    private readonly ILogger log;
    private readonly IInstallerHub installerHub;

    /// <summary>
    /// Raised after a launch: the item control turns it into Popup.ClosePopupEvent.
    /// </summary>
    public event EventHandler RequestCloseParentPopup;

    public InstallingAppListDropdownItemViewModel(ILogger log, IInstallerHub installerHub, IxtelinLocalApp app)
    {
        this.log = log;
        this.installerHub = installerHub;
        App = app;

        FuncCommand = new AsyncRelayCommand(Func);
    }

    public IxtelinLocalApp App { get; }

    public string AppPublicName => App.PublicName;

    /// <summary>
    /// 0 to 1: the uninstall progress while uninstalling, else download and install together.
    /// </summary>
    public double Progress => App.InstallStatus.IsUninstalling() ? App.InstallProgress.UninstallProgressPercentage : App.InstallProgress.TotalInstallProgressPercentage;

    public bool IsReadyToLaunch => App.InstallStatus.IsReadyToLaunch();

    public bool IsFailed => App.InstallStatus.IsDownloadFailed() || App.InstallStatus.IsInstallFailed();

    public bool IsInProgress => !IsReadyToLaunch && !IsFailed;

    public string StateMessage
    {
        get
        {
            var state = App.InstallStatus;
            string resKey = null;
            if (state.IsWaitForDownload())
            {
                resKey = "Install_WaitForDownload";
            }
            else if (state.IsDownloading())
            {
                resKey = "Install_Downloading";
            }
            else if (state.IsPausing() || state.IsPaused())
            {
                resKey = "Install_Paused";
            }
            else if (state.IsWaitForInstall())
            {
                resKey = state.IsInUpdateRange() ? "Install_WaitForUpdate" : "Install_WaitForInstall";
            }
            else if (state.IsInstalling())
            {
                resKey = state.IsInUpdateRange() ? "Install_Updating" : "Install_Installing";
            }
            else if (state.IsCancelling())
            {
                resKey = "Install_Cancelling";
            }
            else if (state.IsWaitForUninstall())
            {
                resKey = "Install_WaitForUninstall";
            }
            else if (state.IsUninstalling())
            {
                resKey = "Install_Uninstalling";
            }
            return resKey == null ? null : LanguageService.GetText(resKey, TextCases.Original);
        }
    }

    /// <summary>
    /// The three download errors of the server are told as server unavailable, any other failure
    /// as an unknown error (the same split as the toasts).
    /// </summary>
    private bool IsServerUnavailable => App.InstallerErrorCode == InstallerErrorCodes.InstallationServiceDownloadMetadataFailed
        || App.InstallerErrorCode == InstallerErrorCodes.InstallationServiceDownloadPackageFailed
        || App.InstallerErrorCode == InstallerErrorCodes.InstallationServiceDownloadGetStatusFailed;

    public string ErrorTitle => LanguageService.GetText(IsServerUnavailable ? "Toast_Notification_Server_Unavailable_Title" : "Toast_Notification_Unknown_Error_Title", TextCases.Original);

    public string ErrorMessage => LanguageService.GetText(IsServerUnavailable ? "Toast_Notification_Server_Unavailable_Message" : "Toast_Notification_Unknown_Error_Message", TextCases.Original);

    public string ErrorCodeMessage => LanguageService.GetText("Popup_Error_Error_Code", TextCases.Original, (int)App.InstallerErrorCode);

    /// <summary>
    /// Null (button hidden) while installing, cancelling or uninstalling: those can't be
    /// interrupted here.
    /// </summary>
    public string FuncButtonText
    {
        get
        {
            var state = App.InstallStatus;
            string resKey = null;
            if (state.IsWaitForDownload() || state.IsDownloading() || state.IsWaitForInstall())
            {
                resKey = "Dropdown_Pause";
            }
            else if (state.IsPaused())
            {
                resKey = "Dropdown_Resume";
            }
            else if (IsFailed)
            {
                resKey = "Dropdown_Retry";
            }
            else if (IsReadyToLaunch)
            {
                resKey = "Dropdown_Launch";
            }
            return resKey == null ? null : LanguageService.GetText(resKey, TextCases.Original);
        }
    }

    public bool IsShowFuncButton => FuncButtonText != null;

    public AsyncRelayCommand FuncCommand { get; }

    /// <summary>
    /// Callers are on the dispatcher: every binding reads the app again.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(string.Empty);
    }

    private async System.Threading.Tasks.Task Func()
    {
        var state = App.InstallStatus;
        try
        {
            if (state.IsWaitForDownload() || state.IsDownloading() || state.IsWaitForInstall())
            {
                installerHub.Pause(App.InternalName);
            }
            else if (state.IsPaused())
            {
                installerHub.Resume(App.InternalName);
            }
            else if (IsFailed)
            {
                // Retried with the offline flag false, as the install page's retry does.
                await installerHub.InstallAsync(App.InternalName, false);
            }
            else if (IsReadyToLaunch)
            {
                installerHub.Launch(App.InternalName);
                RequestCloseParentPopup?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, $"{state} action of {App.InternalName} failed.");
        }
    }
}
