using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace DalveLio.UI;

/// <summary>
/// Windows shell calls the window makes.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// QUNS_ACCEPTS_NOTIFICATIONS: no full-screen app, presentation, quiet time or locked screen.
    /// </summary>
    private const int QunsAcceptsNotifications = 5;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>
    /// False while the user is busy (full-screen app or game, presentation mode, quiet time, a
    /// locked screen). When the state cannot be read, notifying counts as appropriate.
    /// </summary>
    public static bool IsAppropriateToSendNotification(ILogger log)
    {
        try
        {
            int hresult = SHQueryUserNotificationState(out int state);
            log?.LogInformation("User notification state: {0}, result: {1}", state, hresult);
            return hresult != 0 || state == QunsAcceptsNotifications;
        }
        catch (Exception ex)
        {
            log?.LogWarning("Query user notification state failed: " + ex.Message);
            return true;
        }
    }
}
