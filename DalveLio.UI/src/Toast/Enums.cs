/*
 * Defines the kinds of toast notification for completed operations, restart needs and errors, plus
 * the action kinds tied to them.
 */
namespace DalveLio.UI.Toast;

public enum DalveLioToastType
{
    InstallationCompleted,
    UpdateCompleted,
    RepairCompleted,
    UninstallationCompleted,
    RestartRequired,

    UnknownError,
    ServerAccessUnavailable
}

public enum DalveLioToastActionType
{
    Restart,
    RestartLater,
    UnknownRetry,
    UnknownClose,
    NetworkRetry,
    NetworkCancelInstall
}
