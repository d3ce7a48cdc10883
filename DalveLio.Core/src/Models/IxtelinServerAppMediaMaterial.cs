using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// One gallery item (image or .mp4 video) and where its file is cached.
	/// </summary>
	public class IxtelinServerAppMediaMaterial
	{
		[JsonPropertyName("url")]
		public string MediaUrl { get; set; } = string.Empty;

		[JsonIgnore]
		public string AppMediaLocalPath { get; set; } = string.Empty;
	}
}
