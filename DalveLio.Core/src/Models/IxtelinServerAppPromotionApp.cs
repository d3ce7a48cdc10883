/*
 * Names one app to promote by its internal name, with its display_sequence value from the server
 * JSON.
 */
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppPromotionApp
	{
		#region Json

		[JsonPropertyName("display_sequence")]
		public int PromotionDisplaySequence { get; set; }

		[JsonPropertyName("name")]
		public string AppInternalName { get; set; } = string.Empty;

		#endregion
	}
}
