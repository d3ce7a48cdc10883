using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Version = System.Version;
using DateTime = System.DateTime;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// One catalogue item of the manifest: the app, its metadata and the modules that install it.
	/// </summary>
	public class IxtelinServerApp
	{
		#region Json

		[JsonPropertyName("name")]
		public string AppInternalName { get; set; } = string.Empty;

		[JsonPropertyName("metadata")]
		public IxtelinServerAppMetadata Metadata { get; set; } = new();

		[JsonPropertyName("modules")]
		public List<IxtelinServerAppModule> Modules { get; set; } = new();

		#endregion

		#region Json Ignore

		/// <summary>
		/// Filled from the app stat data when the manifest is downloaded; 0 when there is none.
		/// </summary>
		[JsonIgnore]
		public double AppRating { get; set; }

		/// <summary>
		/// The installed record of this app, set by the core after the manifest is read; null when
		/// the app is not installed.
		/// </summary>
		[JsonIgnore]
		public IxtelinLocalApp LocalApp { get; set; }

		/// <summary>
		/// The download size of all modules in bytes.
		/// </summary>
		[JsonIgnore]
		public long AppTotalSize => Modules.Sum(x => x.InstallFileSize);

		#endregion

		public IxtelinServerAppModule GetPrimaryModule()
		{
			return Modules.FirstOrDefault(x => x.InstallIsPrimary);
		}

		/// <summary>
		/// The version of the primary module; null when there is no primary module or its version
		/// does not parse.
		/// </summary>
		public Version GetVersion()
		{
			return Version.TryParse(GetPrimaryModule()?.ModuleVersion, out var version) ? version : null;
		}

		/// <summary>
		/// A new local record with one local module per server module; null when the app has no
		/// primary module.
		/// </summary>
		public IxtelinLocalApp CreateLocalApp()
		{
			if (GetPrimaryModule() == null)
			{
				return null;
			}

			return new()
			{
				InternalName = AppInternalName,
				PublicName = Metadata?.AppPublicName ?? string.Empty,
				DefaultToastIconLocalPath = Metadata?.AppToastIcon?.DefaultIconLocalPath ?? string.Empty,
				LastInstalledTimeStamp = DateTime.Now,
				Modules = Modules.Select(x => x.CreateLocalAppModule()).ToList(),
			};
		}
	}
}
