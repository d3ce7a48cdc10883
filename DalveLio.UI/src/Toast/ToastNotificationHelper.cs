/*
 * Builds and shows Windows toast notifications about install, update, repair, uninstall, restart
 * and error events for one app, only while the main window is inactive or minimized.
 * SendToastNotification maps the toast type to localized title and message keys and, for three
 * types, to a pair of action buttons whose arguments carry the app's internal name. It then picks
 * a logo, from the given path or from ToastConfig's lookup table through GetToastAppLogo, and
 * hands everything to ToastContentBuilder. Errors thrown while showing the toast are logged, not
 * rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using DalveLio.UI.Language.Service;
using System;
using Config = DalveLio.UI.Toast.ToastConfig;

namespace DalveLio.UI.Toast;

public class ToastNotificationHelper
{
    public ILogger logger { get; private set; }

    /// <summary>
    /// The logger is used both for the skip message and for the state trace in IsInactiveState, and
    /// for errors while showing the toast.
    /// </summary>
    public ToastNotificationHelper(ILogger Logger)
    {
        logger = Logger;
    }

    public void SendToastNotification(string appPublicName, string appInternalName, string appLogoPath, DalveLioToastType notificationType)
    {
        // A toast is sent only when the user is not looking at the main window; otherwise the call
        // logs and returns with nothing shown.
        if (!IsInactiveState())
        {
            logger.LogInformation("Do not SendToastNotification, because MainWindow is active");
            return;
        }

        string toastTitleKey = String.Empty;
        string toastContentKey = String.Empty;
        ToastButton primaryButton = null;
        ToastButton secondaryButton = null;
        // Only RestartRequired, ServerAccessUnavailable and UnknownError create buttons, and each
        // of them creates both, so the later two-button check depends on this pairing.
        switch (notificationType)
        {
            case DalveLioToastType.InstallationCompleted:
                toastTitleKey = "Toast_Notification_Installation_Completed_Title";
                toastContentKey = "Toast_Notification_Installation_Completed_Message";
                break;
            case DalveLioToastType.UpdateCompleted:
                toastTitleKey = "Toast_Notification_Update_Completed_Title";
                toastContentKey = "Toast_Notification_Update_Completed_Message";
                break;
            case DalveLioToastType.RepairCompleted:
                toastTitleKey = "Toast_Notification_Repair_Completed_Title";
                toastContentKey = "Toast_Notification_Repair_Completed_Message";
                break;
            case DalveLioToastType.UninstallationCompleted:
                toastTitleKey = "Toast_Notification_Uninstallaiton_Completed_Title";
                toastContentKey = "Toast_Notification_Uninstallaiton_Completed_Message";
                break;
            case DalveLioToastType.RestartRequired:
                toastTitleKey = "Toast_Notification_Restart_Required_Title";
                toastContentKey = "Toast_Notification_Restart_Required_Message";
                primaryButton = new ToastButton();
                primaryButton.SetContent(LanguageService.GetText("Toast_Notification_Restart_Required_Restart_Button_Text"));
                // Each button argument uses the action type's name as the key and the app's
                // internal name as the value; the toast activation handler in the main window view
                // model looks for these same keys with ToastArguments.Contains and Get.
                primaryButton.AddArgument(DalveLioToastActionType.Restart.ToString(), appInternalName);
                // Background activation raises the activation callback instead of bringing the app
                // to the foreground.
                primaryButton.SetBackgroundActivation();

                secondaryButton = new ToastButton();
                secondaryButton.SetContent(LanguageService.GetText("Toast_Notification_Restart_Required_Later_Button_Text"));
                secondaryButton.AddArgument(DalveLioToastActionType.RestartLater.ToString(), appInternalName);
                secondaryButton.SetBackgroundActivation();
                break;
            case DalveLioToastType.ServerAccessUnavailable:
                toastTitleKey = "Toast_Notification_Server_Unavailable_Title";
                toastContentKey = "Toast_Notification_Server_Unavailable_Message";
                primaryButton = new ToastButton();
                primaryButton.SetContent(LanguageService.GetText("Toast_Notification_Server_Unavailable_Retry_Button_Text"));
                primaryButton.AddArgument(DalveLioToastActionType.NetworkRetry.ToString(), appInternalName);
                primaryButton.SetBackgroundActivation();

                secondaryButton = new ToastButton();
                secondaryButton.SetContent(LanguageService.GetText("Toast_Notification_Server_Unavailable_Cancel_Button_Text"));
                secondaryButton.AddArgument(DalveLioToastActionType.NetworkCancelInstall.ToString(), appInternalName);
                secondaryButton.SetBackgroundActivation();
                break;

            case DalveLioToastType.UnknownError:
                toastTitleKey = "Toast_Notification_Unknown_Error_Title";
                toastContentKey = "Toast_Notification_Unknown_Error_Message";
                primaryButton = new ToastButton();
                primaryButton.SetContent(LanguageService.GetText("Toast_Notification_Unknown_Error_Retry_Button_Text"));
                primaryButton.AddArgument(DalveLioToastActionType.UnknownRetry.ToString(), appInternalName);
                primaryButton.SetBackgroundActivation();

                secondaryButton = new ToastButton();
                secondaryButton.SetContent(LanguageService.GetText("Toast_Notification_Unknown_Error_Close_Button_Text"));
                secondaryButton.AddArgument(DalveLioToastActionType.UnknownClose.ToString(), appInternalName);
                secondaryButton.SetBackgroundActivation();
                break;
        }

        string title = LanguageService.GetText(toastTitleKey);
        // The app's public name is passed as an argument to the message text lookup, so the
        // localized message can include it.
        string content = LanguageService.GetText(toastContentKey, TextCases.Original, appPublicName);
        Uri? appLogo = null;

        // With no explicit path, the logo is looked up by toast type and app name; that lookup can
        // yield null.
        if (String.IsNullOrEmpty(appLogoPath))
        {
            appLogo = GetToastAppLogo(notificationType, appInternalName);
        }
        else 
        {
            appLogo = new Uri(appLogoPath);
        }

        // When no logo can be found, no toast is shown at all and nothing is logged.
        if (appLogo == null)
        {
            return;
        }

        try
        {
            // Toasts with buttons use the Alarm scenario and plain toasts the Default scenario;
            // both are short and put the message in the attribution text under the title.
            if (primaryButton != null && secondaryButton != null)
            {
                new ToastContentBuilder().AddArgument("action", "viewConversation")
                            .SetToastScenario(ToastScenario.Alarm)
                            .SetToastDuration(ToastDuration.Short)
                            .AddAppLogoOverride(appLogo, ToastGenericAppLogoCrop.Default)
                            .AddText(title)
                            .AddAttributionText(content)
                            .AddButton(primaryButton)
                            .AddButton(secondaryButton)
                            .Show();
            }
            else
            {
                new ToastContentBuilder().AddArgument("action", "viewConversation")
                            .SetToastScenario(ToastScenario.Default)
                            .SetToastDuration(ToastDuration.Short)
                            .AddAppLogoOverride(appLogo, ToastGenericAppLogoCrop.Default)
                            .AddText(title)
                            .AddAttributionText(content)
                            .Show();
            }
        }
        catch (Exception ee)
        {
            logger.LogError(ee.ToString());
        }
    }

    /// <summary>
    /// Looks up a logo in ToastConfig's table keyed by the toast type and the lowercased internal
    /// name, so a call with "MyApp" matches an entry stored under "myapp". When no entry exists,
    /// TryGetValue leaves the result null and null is returned.
    /// </summary>
    public static Uri GetToastAppLogo(DalveLioToastType notificationType, string appInternalName)
    {
        var appInfo = new Tuple<DalveLioToastType, string>(notificationType, appInternalName.ToLower());

        Uri? toastIcon;
        Config.ToastAppLogoDict.TryGetValue(appInfo, out toastIcon);

        return toastIcon;
    }

    /// <summary>
    /// Returns true when there is no WPF application or main window, when the main window is not
    /// active, or when it is minimized. It logs both window properties before deciding, so the log
    /// shows why a toast was or was not sent. For example, an active but minimized window gives
    /// true, and an active window in the normal state gives false.
    /// </summary>
    public bool IsInactiveState()
    {
        //check Main Windows status and conditional to show
        if (System.Windows.Application.Current == null ||
            System.Windows.Application.Current.MainWindow == null)
        {
            return true;
        }
        logger.LogInformation("Application.Current.MainWindow.IsActive:{0}", System.Windows.Application.Current.MainWindow.IsActive);
        logger.LogInformation("Application.Current.MainWindow.WindowState:{0}", System.Windows.Application.Current.MainWindow.WindowState);
        if (!System.Windows.Application.Current.MainWindow.IsActive ||
            System.Windows.Application.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
        {
            return true;
        }
        return false;
    }
}
