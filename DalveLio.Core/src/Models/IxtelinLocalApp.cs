using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Version = System.Version;
using DateTime = System.DateTime;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// An app on this machine: installed (kept in the installed-apps record) or in the install
	/// queue.
	/// </summary>
	public class IxtelinLocalApp
	{
		public string InternalName { get; set; } = string.Empty;

		public string PublicName { get; set; } = string.Empty;

		public string DefaultToastIconLocalPath { get; set; } = string.Empty;

		public DateTime LastInstalledTimeStamp { get; set; }

		public List<IxtelinLocalAppModule> Modules { get; set; } = new();

		[JsonIgnore]
		public IxtelinLocalAppModule PrimaryModule => Modules.FirstOrDefault(x => x.IsPrimary);

		/// <summary>
		/// The version of the primary module.
		/// </summary>
		[JsonIgnore]
		public Version Version => PrimaryModule?.ModuleVersion;

		public InstallStatus InstallStatus { get; set; }

		[JsonIgnore]
		public InstallerErrorCodes InstallerErrorCode { get; set; }

		[JsonIgnore]
		public InstallProgress InstallProgress { get; set; } = new();
	}
}
