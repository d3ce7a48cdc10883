namespace DalveLio.Core.Models
{
	/// <summary>
	/// Progress of one module or of a whole app. Every percentage runs from 0 to 1.
	/// </summary>
	public class InstallProgress
	{
		public long TotalDownloadBytes { get; set; }

		public long DownloadedBytes { get; set; }

		/// <summary>
		/// 0 until the download size is known.
		/// </summary>
		public double DownloadProgressPercentage => TotalDownloadBytes > 0 ? (double)DownloadedBytes / TotalDownloadBytes : 0;

		public double InstallProgressPercentage { get; set; }

		public double UninstallProgressPercentage { get; set; }

		/// <summary>
		/// Download and install, half each; set on the app by AppInstallItem.CalculateTotalInstallProgress.
		/// </summary>
		public double TotalInstallProgressPercentage { get; set; }
	}
}
