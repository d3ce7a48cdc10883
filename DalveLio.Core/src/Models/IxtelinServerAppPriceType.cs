/*
 * Carries an app's pricing type from the server JSON: a code read into IxtelinAppLocalPriceType,
 * plus its display name.
 */
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppPriceType
	{
		#region Json

		[JsonPropertyName("code")]
		public IxtelinAppLocalPriceType PriceCode { get; set; }

		[JsonPropertyName("name")]
		public string PriceName { get; set; } = string.Empty;

		#endregion
	}
}
