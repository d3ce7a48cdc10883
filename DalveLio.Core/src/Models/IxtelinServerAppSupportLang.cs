/*
 * One supported language from the server JSON: its name and its display_sequence value.
 */
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppSupportLang
	{
		#region Json

		[JsonPropertyName("display_sequence")]
		public int DisplaySequence { get; set; }

		[JsonPropertyName("name")]
		public string LanguageName { get; set; } = string.Empty;

		#endregion
	}
}
