/*
 * One entry of an app's unique_selling_points list from the server JSON: display sequence, icon
 * URL and tagline. USPIconLinkCache has no JSON name attribute, so it maps by its own property
 * name.
 */
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppUSP
	{
		#region Json

		[JsonPropertyName("display_sequence")]
		public int USPDisplaySequence { get; set; }

		[JsonPropertyName("icon_url")]
		public string USPIconLink { get; set; } = string.Empty;

		public string USPIconLinkCache { get; set; } = string.Empty;

		[JsonPropertyName("tagline")]
		public string USPTagline { get; set; } = string.Empty;
		
		#endregion
	}
}
