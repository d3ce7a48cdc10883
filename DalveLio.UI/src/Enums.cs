/*
 * Declares value sets for uninstall feedback reasons, a cancel-or-continue user choice, error
 * popup kinds and actions offered for an installed app.
 */
namespace DalveLio.UI;

public enum UninstallReason
{
    None,
    NoLongerNeed,
    DidntKnowHowToUse,
    WerentUsingEnough,
    CrashOften,
    OtherReason
}

public enum UserActionResult
{
    Cancel,
    Continue
}

public enum ErrorPopupType
{
    None,
    RedExitWarning,
    RedExitClearn,
    GreenRestartRequired,
    YellowServerUnavailable,
    YellowUnexpectedTimeout,
    YellowUnknownError
}

public enum UnistallationActionType
{
    UPDATE,
    REPAIR,
    UNINSTALL,
    LAUNCH,
    CANCEL
}
