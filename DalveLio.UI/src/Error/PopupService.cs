/*
 * Each Show method picks a popup control type and one parameter and hands both to ShowPopupAsync.
 * ShowPopupAsync opens the popup through the dialog service and turns the returned
 * UserActionResult into a bool. The coloured error popups share PopupErrorUserControl. Their
 * wrappers build ErrorPopupParameters whose texts come from language keys derived from the
 * ErrorPopupType name, and some wrappers set one more field before showing. Every other popup has
 * its own control and receives an app list, a name or a CrossPromotionParameters object as its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalveLio.Core.Models;
using DalveLio.UI.Language.Service;
using DalveLio.UI.Navigation;
using DalveLio.UI.View;
using DalveLio.UI.View.Controls;

namespace DalveLio.UI.Error;

/// <summary>
/// Shows each popup in the dialog frame and gives true when the user chose Continue. Cancel, or
/// closing the popup by a click on the dimmed background, gives false.
/// </summary>
public class PopupService : IPopupService
{
    /// <summary>
    /// Every popup is shown through this service, one awaited dialog per call.
    /// </summary>
    private readonly IDialogService dialogService;

    public PopupService(IDialogService dialogService)
    {
        this.dialogService = dialogService;
    }

    public Task<bool> ShowRedExitWarningAsync()
    {
        return ShowGeneralErrorAsync(ErrorPopupType.RedExitWarning);
    }

    public Task<bool> ShowRedExitRollbackAsync()
    {
        // The rollback popup takes its texts from the Popup_Error_RedExitClearn keys, because
        // CreateErrorPopupParameters builds the keys from the enum value's name.
        return ShowGeneralErrorAsync(ErrorPopupType.RedExitClearn);
    }

    public Task<bool> ShowGreenRestartRequiredAsync()
    {
        return ShowGeneralErrorAsync(ErrorPopupType.GreenRestartRequired);
    }

    public Task<bool> ShowYellowServerUnavailableAsync(bool isShowDevice = false)
    {
        var parameters = CreateErrorPopupParameters(ErrorPopupType.YellowServerUnavailable);
        // IsShowDevice is the only field this popup sets beyond the texts built from its type, and
        // it is false unless the caller asks.
        parameters.IsShowDevice = isShowDevice;
        return ShowGeneralErrorAsync(parameters);
    }

    public Task<bool> ShowYellowUnexpectedTimeoutAsync()
    {
        return ShowGeneralErrorAsync(ErrorPopupType.YellowUnexpectedTimeout);
    }

    public Task<bool> ShowYellowUnknownErrorAsync(int? errorCode)
    {
        var parameters = CreateErrorPopupParameters(ErrorPopupType.YellowUnknownError);
        // Without a code, ErrorMessageErorCode is left as CreateErrorPopupParameters made it,
        // since that method does not set it.
        if (errorCode.HasValue)
        {
            // For code 42, the Popup_Error_Error_Code text gets 42 as its {0}, formatted by the
            // current language's culture. A missing key comes back as the key itself, unformatted.
            parameters.ErrorMessageErorCode = LanguageService.GetText("Popup_Error_Error_Code", TextCases.Original, errorCode.Value);
        }
        return ShowGeneralErrorAsync(parameters);
    }

    /// <summary>
    /// Both overloads reach the shared error control here, so every coloured popup ends in this
    /// call.
    /// </summary>
    public Task<bool> ShowGeneralErrorAsync(ErrorPopupParameters parameters)
    {
        return ShowPopupAsync(typeof(PopupErrorUserControl), parameters);
    }

    /// <summary>
    /// This overload builds the texts from the type alone; callers that set extra fields first use
    /// the overload above.
    /// </summary>
    public Task<bool> ShowGeneralErrorAsync(ErrorPopupType errorPopupType)
    {
        return ShowGeneralErrorAsync(CreateErrorPopupParameters(errorPopupType));
    }

    /// <summary>
    /// The list itself, null included, becomes the popup's parameter.
    /// </summary>
    public Task<bool> ShowUninstallFeedbackAsync(List<IxtelinServerApp> app = null)
    {
        return ShowPopupAsync(typeof(PopupUninstallFeedbackUserControl), app);
    }

    public Task<bool> ShowCrossPromotionAsync(CrossPromotionParameters parameters)
    {
        return ShowPopupAsync(typeof(PopupCrossPromotionUserControl), parameters);
    }

    /// <summary>
    /// This warning and each one below pass a single name string as the dialog parameter and differ
    /// only in the control type.
    /// </summary>
    public Task<bool> ShowUninstallSy3ForSy4WarningAsync(string S4PublicName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy3ForSy4UserControl), S4PublicName);
    }

    public Task<bool> ShowUninstallSy3ForSy4BetaWarningAsync(string S4BetaName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy3ForSy4BetaUserControl), S4BetaName);
    }

    public Task<bool> ShowUninstallSy4ForSy4BetaWarningAsync(string S4BetaName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy4ForSy4BetaUserControl), S4BetaName);
    }

    public Task<bool> ShowUninstallSy4ForChromaBetaWarningAsync(string ChromaBetaName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy4ForChromaBetaUserControl), ChromaBetaName);
    }

    public Task<bool> ShowInstallSy4BetaWarningAsync(string S4BetaName)
    {
        return ShowPopupAsync(typeof(PopupInstallSy4BetaUserControl), S4BetaName);
    }

    public Task<bool> ShowInstallChromaBetaWarningAsync(string ChromaBetaName)
    {
        return ShowPopupAsync(typeof(PopupInstallChromaBetaUserControl), ChromaBetaName);
    }

    public Task<bool> ShowUninstallSy4BetaForSy4WarningAsync(string S4PublicName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy4BetaForSy4UserControl), S4PublicName);
    }

    public Task<bool> ShowUninstallSy4BetaForChromaWarningAsync(string ChromaBetaName)
    {
        return ShowPopupAsync(typeof(PopupUninstallSy4BetaForChromaUserControl), ChromaBetaName);
    }

    /// <summary>
    /// The popups close through ICanCloseDialog with a UserActionResult.
    /// </summary>
    private async Task<bool> ShowPopupAsync(Type popupType, object parameter)
    {
        // The result is compared with Continue alone, so any other UserActionResult value gives
        // false.
        return await dialogService.ShowDialogAsync<UserActionResult>(popupType, parameter) == UserActionResult.Continue;
    }

    /// <summary>
    /// The texts of each coloured popup are the keys Popup_Error_{type}_Title, _Message1,
    /// _Message2, _Cancel_Button and _Continue_Button.
    /// </summary>
    private static ErrorPopupParameters CreateErrorPopupParameters(ErrorPopupType errorPopupType)
    {
        // For RedExitWarning the prefix is Popup_Error_RedExitWarning, so the title key becomes
        // Popup_Error_RedExitWarning_Title.
        string keyPrefix = "Popup_Error_" + errorPopupType;
        // The texts are looked up now, in the language current at this call. A key the resource
        // lacks shows as the key itself.
        return new ErrorPopupParameters
        {
            ErrorType = errorPopupType,
            ErrorTitle = LanguageService.GetText(keyPrefix + "_Title"),
            ErrorMessage1 = LanguageService.GetText(keyPrefix + "_Message1"),
            ErrorMessage2 = LanguageService.GetText(keyPrefix + "_Message2"),
            CancelButtonText = LanguageService.GetText(keyPrefix + "_Cancel_Button"),
            ContinueButtonText = LanguageService.GetText(keyPrefix + "_Continue_Button"),
        };
    }
}
