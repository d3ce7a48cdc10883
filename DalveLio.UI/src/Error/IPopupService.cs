/*
 * Defines asynchronous calls that show error, warning, feedback, promotion and edition-switch
 * popups, each returning a task with a bool result. Coloured error popups can be requested either
 * through their own methods or through ShowGeneralErrorAsync by ErrorPopupType, or with a full
 * parameter object. What the bool means is left to the implementation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalveLio.Core.Models;
using DalveLio.UI.View;
using DalveLio.UI.View.Controls;

namespace DalveLio.UI.Error;

public interface IPopupService
{
    Task<bool> ShowRedExitWarningAsync();
    Task<bool> ShowRedExitRollbackAsync();
    Task<bool> ShowGreenRestartRequiredAsync();
    Task<bool> ShowYellowServerUnavailableAsync(bool isShowDevice = false);
    Task<bool> ShowYellowUnexpectedTimeoutAsync();
    /// <summary>
    /// errorCode is nullable, so the popup can be requested without any known code.
    /// </summary>
    Task<bool> ShowYellowUnknownErrorAsync(int? errorCode);
    Task<bool> ShowGeneralErrorAsync(ErrorPopupParameters parameters);
    Task<bool> ShowGeneralErrorAsync(ErrorPopupType errorPopupType);
    /// <summary>
    /// The app list may be omitted and is then null.
    /// </summary>
    Task<bool> ShowUninstallFeedbackAsync(List<IxtelinServerApp> app = null);
    Task<bool> ShowCrossPromotionAsync(CrossPromotionParameters parameters);
    Task<bool> ShowUninstallSy3ForSy4WarningAsync(string S4PublicName);
    Task<bool> ShowUninstallSy3ForSy4BetaWarningAsync(string S4BetaName);
    Task<bool> ShowUninstallSy4ForSy4BetaWarningAsync(string S4BetaName);
    Task<bool> ShowUninstallSy4ForChromaBetaWarningAsync(string ChromaBetaName);
    Task<bool> ShowInstallSy4BetaWarningAsync(string S4BetaName);
    Task<bool> ShowInstallChromaBetaWarningAsync(string ChromaBetaName);
    Task<bool> ShowUninstallSy4BetaForSy4WarningAsync(string S4PublicName);
    Task<bool> ShowUninstallSy4BetaForChromaWarningAsync(string ChromaBetaName);
}
