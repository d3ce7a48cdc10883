using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// A device as the device service describes it. PluginDownloadUrl is empty when there is no
	/// update for it.
	/// </summary>
	public class IxtelinDeviceInfo
	{
		[JsonPropertyName("image_url")]
		public string ImageUrl { get; set; } = string.Empty;

		[JsonPropertyName("plugin_download_url")]
		public string PluginDownloadUrl { get; set; } = string.Empty;
	}
}
