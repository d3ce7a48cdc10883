using System.Text.Json.Serialization;
using Version = System.Version;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// The local record of one installed module, made by IxtelinServerAppModule.CreateLocalAppModule.
	/// </summary>
	public class IxtelinLocalAppModule
	{
		public string ModuleInternalName { get; set; } = string.Empty;

		public Version ModuleVersion { get; set; } = new();

		/// <summary>
		/// The registry key and value name that hold the installed version.
		/// </summary>
		public string VersionRegistryKey { get; set; } = string.Empty;

		public string VersionRegistryValueName { get; set; } = string.Empty;

		public string LauncherPath { get; set; } = string.Empty;

		public string LaunchArgs { get; set; } = string.Empty;

		public bool LaunchRequireAdmin { get; set; }

		public string UninstallFilePathRegistryKey { get; set; } = string.Empty;

		public string UninstallerFilePathRegistryValueName { get; set; } = string.Empty;

		public string UninstallerArgs { get; set; } = string.Empty;

		public string UninstallerPath { get; set; } = string.Empty;

		public bool IsPrimary { get; set; }

		public bool IsRegisterForCentral { get; set; }

		public long InstallFileSize { get; set; }

		[JsonIgnore]
		public InstallProgress InstallProgress { get; set; } = new();

		/// <summary>
		/// A copy with its own progress, so changes to it leave this record as it is.
		/// </summary>
		public IxtelinLocalAppModule Clone()
		{
			var clone = (IxtelinLocalAppModule)MemberwiseClone();
			clone.InstallProgress = new();
			return clone;
		}

		public override string ToString()
		{
			return $"{ModuleInternalName}:{ModuleVersion}";
		}
	}
}
