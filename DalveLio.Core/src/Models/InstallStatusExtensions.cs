/*
 * Works on InstallStatus values by splitting each one into a range (the hundreds) and a step (the
 * remainder). The Is* tests compare only the step, so one test covers the install and the update
 * form of a state. The To* moves keep the current range and swap in the target step. Values
 * outside the 100 and 200 ranges get step -1, so the step tests are false for them, and a move
 * from them lands in the install range.
 */
namespace DalveLio.Core.Models
{
	/// <summary>
	/// Members are static, so callers use them as extension methods on InstallStatus.
	/// </summary>
	public static class InstallStatusExtensions
	{
		private const int InstallRange = 100;
		private const int UpdateRange = 200;

		/// <summary>
		/// Not an extension method; the flag alone picks the range.
		/// </summary>
		public static InstallStatus GetWaitForDownload(bool isForUpdate)
		{
			return isForUpdate ? InstallStatus.WaitingForDownloadForUpdate : InstallStatus.WaitingForDownloadForInstall;
		}

		/// <summary>
		/// Integer division drops the step: 203 / 100 * 100 = 200, which is true; 105 gives 100,
		/// which is false.
		/// </summary>
		public static bool IsInUpdateRange(this InstallStatus status) => (int)status / 100 * 100 == UpdateRange;

		/// <summary>
		/// For example, DownloadingForUpdate (201) has step 1, the same as DownloadingForInstall
		/// (101), so it passes IsDownloading. Undefined has step -1 against 0 and fails.
		/// </summary>
		public static bool IsWaitForDownload(this InstallStatus status) => Step(status) == Step(InstallStatus.WaitingForDownloadForInstall);
		public static bool IsDownloading(this InstallStatus status) => Step(status) == Step(InstallStatus.DownloadingForInstall);
		public static bool IsPausing(this InstallStatus status) => Step(status) == Step(InstallStatus.PausingDownload);
		public static bool IsPaused(this InstallStatus status) => Step(status) == Step(InstallStatus.PausedDownload);
		public static bool IsCancelling(this InstallStatus status) => Step(status) == Step(InstallStatus.CancellingInstall);
		public static bool IsDownloadFailed(this InstallStatus status) => Step(status) == Step(InstallStatus.FailedDownload);
		public static bool IsWaitForInstall(this InstallStatus status) => Step(status) == Step(InstallStatus.WaitingForInstall);
		public static bool IsInstalling(this InstallStatus status) => Step(status) == Step(InstallStatus.Installing);
		public static bool IsInstallFailed(this InstallStatus status) => Step(status) == Step(InstallStatus.FailedInstall);
		public static bool IsReadyToLaunch(this InstallStatus status) => status == InstallStatus.ReadyToLaunch;
		public static bool IsWaitForUninstall(this InstallStatus status) => status == InstallStatus.WaitingForUninstall;
		public static bool IsUninstalling(this InstallStatus status) => status == InstallStatus.Uninstalling;

		/// <summary>
		/// An installed app, one never queued, or one whose last job failed.
		/// </summary>
		public static bool IsCanUninstall(this InstallStatus status)
		{
			// The step tests match both ranges, so a failed update (206 or 209) can be uninstalled
			// too.
			return status == InstallStatus.Undefined || status.IsReadyToLaunch() || status.IsDownloadFailed() || status.IsInstallFailed() || status == InstallStatus.UninstallFailed;
		}

		public static InstallStatus ToWaitForDownload(this InstallStatus status) => Move(status, InstallStatus.WaitingForDownloadForInstall);
		public static InstallStatus ToDownloading(this InstallStatus status) => Move(status, InstallStatus.DownloadingForInstall);
		public static InstallStatus ToPausing(this InstallStatus status) => Move(status, InstallStatus.PausingDownload);
		public static InstallStatus ToPaused(this InstallStatus status) => Move(status, InstallStatus.PausedDownload);
		public static InstallStatus ToCancelling(this InstallStatus status) => Move(status, InstallStatus.CancellingInstall);
		public static InstallStatus ToDownloadFailed(this InstallStatus status) => Move(status, InstallStatus.FailedDownload);
		public static InstallStatus ToWaitForInstall(this InstallStatus status) => Move(status, InstallStatus.WaitingForInstall);
		public static InstallStatus ToInstalling(this InstallStatus status) => Move(status, InstallStatus.Installing);
		public static InstallStatus ToInstallFailed(this InstallStatus status) => Move(status, InstallStatus.FailedInstall);
		/// <summary>
		/// Ignores the input, because ReadyToLaunch lies in neither range.
		/// </summary>
		public static InstallStatus ToReadyToLaunch(this InstallStatus status) => InstallStatus.ReadyToLaunch;

		/// <summary>
		/// An install or update job is cancelled within its range; a waiting uninstall is
		/// cancelled by the user.
		/// </summary>
		public static InstallStatus ToCancelled(this InstallStatus status)
		{
			// CancellingUpdate (204) becomes 205. Any other value outside both ranges, such as
			// Uninstalling (401), becomes 100 + 5 = CancelledInstall.
			return status.IsWaitForUninstall() ? InstallStatus.UserCanceled : Move(status, InstallStatus.CancelledInstall);
		}

		/// <summary>
		/// The step within the install or update range, or -1 outside both.
		/// </summary>
		private static int Step(InstallStatus status)
		{
			// For example, 107 gives range 100 and step 7; ReadyToLaunch (300) gives -1.
			int range = (int)status / 100 * 100;
			return range == InstallRange || range == UpdateRange ? (int)status - range : -1;
		}

		private static InstallStatus Move(InstallStatus status, InstallStatus installRangeTarget)
		{
			// Example: PausedDownloadForUpdate (203) moved to downloading becomes 200 + 1 = 201.
			// Undefined (0) becomes 101, because only the update range is kept.
			return (InstallStatus)((status.IsInUpdateRange() ? UpdateRange : InstallRange) + Step(installRangeTarget));
		}
	}
}
