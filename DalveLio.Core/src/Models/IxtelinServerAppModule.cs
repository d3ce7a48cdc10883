/*
 * Describes one installable module of an app as sent by the server and turns it into the local
 * module record through CreateLocalAppModule. That method parses the version and, when no
 * uninstaller path is given but a registry key and value name are, fills the path from the
 * registry. It also expands path tokens in the launch path and copies the remaining fields across.
 * It writes UninstallFilePath and LaunchFilePath back onto this object, so later calls and other
 * readers see the resolved values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Version = System.Version;
using Environment = System.Environment;
using File = System.IO.File;
using Config = DalveLio.Core.Common.Config;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppModule
	{
		#region Json

		[JsonPropertyName("file_size")]
		public long InstallFileSize { get; set; }

		[JsonPropertyName("installation_priority")]
		public int InstallPriority { get; set; }

		[JsonPropertyName("is_admin_privilege_required")]
		public bool InstallRequireAdmin { get; set; }

		[JsonPropertyName("is_reboot_required")]
		public bool InstallRequireReboot { get; set; }

		[JsonPropertyName("is_primary_module")]
		public bool InstallIsPrimary { get; set; }

		[JsonPropertyName("is_register_for_natasha")]
		public bool IsRegisterForCentral { get; set; }

		[JsonPropertyName("is_hidden_module")]
		public bool InstallIsHidden { get; set; }

		[JsonPropertyName("is_optional_module")]
		public bool InstallIsOptional { get; set; }

		[JsonPropertyName("is_launch_admin_required")]
		public bool LaunchRequireAdmin { get; set; }

		[JsonPropertyName("name")]
		public string ModuleInternalName { get; set; } = string.Empty;

		[JsonPropertyName("version")]
		public string ModuleVersion { get; set; } = string.Empty;

		[JsonPropertyName("service_code")]
		public string ModuleServiceCode { get; set; } = string.Empty;

		#endregion

		#region Json Ignore

		/// <summary>
		/// Not filled from JSON, and CreateLocalAppModule does not copy it.
		/// </summary>
		[JsonIgnore]
		public string ModulePublicName { get; set; } = string.Empty;

		[JsonPropertyName("download_url")]
		public string DownloadUrl { get; set; } = string.Empty;

		[JsonPropertyName("download_file_checksum")]
		public string DownloadFileCheckSum { get; set; } = string.Empty;

		/// <summary>
		/// Without a JsonPropertyName this maps under its own property name.
		/// </summary>
		public string DownloadFileCheckSumSHA256 { get; set; } = string.Empty;

		[JsonPropertyName("file_name")]
		public string InstallFullFileName { get; set; } = string.Empty;

		[JsonPropertyName("original_file_name")]
		public string InstallOriginalFileName { get; set; } = string.Empty;

		[JsonPropertyName("install_location")]
		public string InstallLocation { get; set; } = string.Empty;

		[JsonPropertyName("install_parameters")]
		public string InstallParameters { get; set; } = string.Empty;

		[JsonPropertyName("current_version_registry_key")]
		public string InstallCurrentVersionRegistryKey { get; set; } = string.Empty;

		[JsonPropertyName("current_version_registry_value")]
		public string InstallCurrentVersionRegistryValue { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_filepath")]
		public string UninstallFilePath { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_filepath_registry_key")]
		public string UninstallFilePathRegistryKey { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_filepath_registry_value")]
		public string UninstallFilePathRegistryValue { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_parameters")]
		public string UninstallParameters { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_parameters_registry_key")]
		public string UninstallParametersRegistryKey { get; set; } = string.Empty;

		[JsonPropertyName("uninstall_parameters_registry_value")]
		public string UninstallParametersRegistryValue { get; set; } = string.Empty;

		[JsonPropertyName("launch_filepath")]
		public string LaunchFilePath { get; set; } = string.Empty;

		[JsonPropertyName("launch_parameters")]
		public string LaunchParameters { get; set; } = string.Empty;

		[JsonPropertyName("error_code_mappings")]
		public Dictionary<string, ServerManifest.IxtelinServerAppErrorMapping> ErrorMapping { get; set; } = new();

		#endregion

		public IxtelinLocalAppModule CreateLocalAppModule()
		{
			// An empty or unparsable version string becomes new Version(), which is 0.0. For
			// example, "1.2.3" parses to 1.2.3, while "v1" fails and gives 0.0.
			if (!Version.TryParse(ModuleVersion, out var version))
			{
				version = new();
			}

			// The registry is consulted only when no explicit uninstall path exists and both the
			// key and the value name are present.
			if (string.IsNullOrEmpty(UninstallFilePath) &&
			    !string.IsNullOrEmpty(UninstallFilePathRegistryKey) &&
			    !string.IsNullOrEmpty(UninstallFilePathRegistryValue))
			{
				var value = Common.RegistryHelper.GetRegistryValue(
					UninstallFilePathRegistryKey,
					UninstallFilePathRegistryValue,
					string.Empty);

				// Only a non-empty registry result replaces the path, so a missing entry leaves
				// UninstallFilePath empty. A found value is stored on this object, so the lookup
				// is skipped on later calls.
				if (value != null && !string.IsNullOrEmpty(value.ToString()))
				{
					UninstallFilePath = value.ToString();
				}
			}

			if (!string.IsNullOrEmpty(LaunchFilePath))
			{
				// Replaces every %INSTALL_LOCATION% token with Config.IxtelinAppInstallPath. Once
				// stored, the token is gone, so repeat calls change nothing more.
				LaunchFilePath = LaunchFilePath.Replace("%INSTALL_LOCATION%", Config.IxtelinAppInstallPath);
			}

			// Unlike %INSTALL_LOCATION%, the %PROGRAM_FILES_64% token is replaced only in the
			// returned LauncherPath and is never stored back. %ProgramW6432% names the 64-bit
			// Program Files folder, and ExpandEnvironmentVariables leaves it as literal text if
			// that variable is undefined. Each call also gets a fresh InstallProgress.
			return new()
			{
				ModuleInternalName = ModuleInternalName,
				ModuleVersion = version,
				VersionRegistryKey = InstallCurrentVersionRegistryKey,
				VersionRegistryValueName = InstallCurrentVersionRegistryValue,
				LauncherPath = string.IsNullOrEmpty(LaunchFilePath)
					? string.Empty
					: LaunchFilePath.Replace("%PROGRAM_FILES_64%", Environment.ExpandEnvironmentVariables("%ProgramW6432%")),
				LaunchArgs = LaunchParameters,
				LaunchRequireAdmin = LaunchRequireAdmin,
				UninstallFilePathRegistryKey = UninstallFilePathRegistryKey,
				UninstallerFilePathRegistryValueName = UninstallFilePathRegistryValue,
				UninstallerArgs = UninstallParameters,
				UninstallerPath = UninstallFilePath,
				IsPrimary = InstallIsPrimary,
				IsRegisterForCentral = IsRegisterForCentral,
				InstallFileSize = InstallFileSize,
				InstallProgress = new()
			};
		}

		public override string ToString()
		{
			// Uses the raw version string, not the parsed Version, so "core" with "1.0.2" gives
			// "core:1.0.2".
			return $"{ModuleInternalName}:{ModuleVersion}";
		}
	}
}
