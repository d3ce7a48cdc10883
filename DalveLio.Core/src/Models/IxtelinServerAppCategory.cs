/*
 * Holds one category entry read from JSON: its "code" as a category value and its
 * "display_sequence" number.
 */
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
	public class IxtelinServerAppCategory
	{
		#region Json

		[JsonPropertyName("code")]
		public IxtelinAppLocalCategory CategoryCode { get; set; }

		[JsonPropertyName("display_sequence")]
		public int DisplaySequence { get; set; }

		#endregion
	}
}
