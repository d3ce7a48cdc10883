/*
 * Holds an app's promotional material from the server JSON: remote URLs for the popup image, card
 * logo and card background, local path counterparts for each, and the list of apps to promote.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppPromotionMaterial
	{
		/// <summary>
		/// This has no JSON attribute, so it is filled only by code or by a payload property
		/// spelled exactly like it.
		/// </summary>
		public string AppInternalName { get; set; } = string.Empty;

		#region Json

		[JsonPropertyName("popup_url")]
		public string PromotionPopupImageUrl { get; set; } = string.Empty;

		[JsonPropertyName("card_left_url")]
		public string PromotionCardLogoImageUrl { get; set; } = string.Empty;

		[JsonPropertyName("card_right_url")]
		public string PromotionCardBgUrl { get; set; } = string.Empty;

		/// <summary>
		/// The three local path properties have no JsonPropertyName, so they map under their own
		/// names and otherwise stay empty.
		/// </summary>
		public string PromotionPopupImageLocalPath { get; set; } = string.Empty;

		public string PromotionCardLogoLocalPath { get; set; } = string.Empty;

		public string PromotionCardBgLocalPath { get; set; } = string.Empty;

		[JsonPropertyName("promote_apps")]
		public List<IxtelinServerAppPromotionApp> PromotionAppList { get; set; } = new();

		#endregion
	}
}
