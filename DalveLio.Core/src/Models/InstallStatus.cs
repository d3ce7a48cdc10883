namespace DalveLio.Core.Models
{
	/// <summary>
	/// The states of an app in the install queue. The install and the update states run in two
	/// ranges of the same order (100 + step and 200 + step), so a move keeps the range the app is
	/// in: a paused update resumes as an update.
	/// </summary>
	public enum InstallStatus
	{
		Undefined = 0,

		WaitingForDownloadForInstall = 100,
		DownloadingForInstall = 101,
		PausingDownload = 102,
		PausedDownload = 103,
		CancellingInstall = 104,
		CancelledInstall = 105,
		FailedDownload = 106,
		WaitingForInstall = 107,
		Installing = 108,
		FailedInstall = 109,

		WaitingForDownloadForUpdate = 200,
		DownloadingForUpdate = 201,
		PausingDownloadForUpdate = 202,
		PausedDownloadForUpdate = 203,
		CancellingUpdate = 204,
		CancelledUpdate = 205,
		FailedDownloadForUpdate = 206,
		WaitingForUpdate = 207,
		Updating = 208,
		FailedUpdate = 209,

		ReadyToLaunch = 300,

		WaitingForUninstall = 400,
		Uninstalling = 401,
		Uninstalled = 402,
		UninstallFailed = 403,

		UserCanceled = 500,
		UserSkipped = 501,
	}
}
