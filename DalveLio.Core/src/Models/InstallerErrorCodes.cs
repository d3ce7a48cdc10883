namespace DalveLio.Core.Models
{
	/// <summary>
	/// Why an install, download or uninstall ended as it did. The window groups the values by
	/// number: -102 is the disk space error, -601 to -603 the installation service download errors.
	/// </summary>
	public enum InstallerErrorCodes
	{
		None = 0,
		RestartRequired = 1,
		UnknownError = -1,
		UserCanceled = -2,
		InstallErrorGeneric = -100,
		InstallErrorDownloadFailed = -101,
		InstallErrorInsufficientDiskSpace = -102,
		UnInstallErrorGeneric = -200,
		DownloadErrorHttpRequestError = -300,
		InstallationServiceDownloadMetadataFailed = -601,
		InstallationServiceDownloadPackageFailed = -602,
		InstallationServiceDownloadGetStatusFailed = -603,
	}
}
