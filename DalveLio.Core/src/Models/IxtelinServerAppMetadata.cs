/*
 * Holds one app's metadata as deserialized from the server's JSON by System.Text.Json, plus two
 * computed views. LocalAppCategory merges the codes of all listed categories into one value.
 * AppIconUrl prefers a local logo file over the server URL whenever that file exists on disk.
 */
using File = System.IO.File;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppMetadata
	{
		public IxtelinAppLocalCategory LocalAppCategory
		{
			get
			{
				// A null or empty category list falls back to FOR_GAMERS rather than None.
				if (AppCategory != null && AppCategory.Count > 0)
				{
					var result = IxtelinAppLocalCategory.None;
					// Bitwise-ORs each category's CategoryCode into the result, so categories with
					// codes A and B give A | B, and a repeated code adds nothing.
					AppCategory.ForEach(x => result |= x.CategoryCode);
					return result;
				}

				return IxtelinAppLocalCategory.FOR_GAMERS;
			}
		}

		#region Json

		[JsonPropertyName("display_sequence")]
		public int AppDisplaySequence { get; set; }

		[JsonPropertyName("icon_url")]
		public string AppIconUrl
		{
			get
			{
				// The local path wins only while the file exists. Because the serializer reads
				// this getter, writing the object back out can emit the local path as icon_url.
				if (AppLogoLocalPath != null && File.Exists(AppLogoLocalPath))
				{
					return AppLogoLocalPath;
				}

				return appIconUrl;
			}
			set => appIconUrl = value;
		}

		[JsonPropertyName("categories")]
		public List<IxtelinServerAppCategory> AppCategory { get; set; } = new();

		[JsonPropertyName("description")]
		public string AppFullDescription { get; set; } = string.Empty;

		[JsonPropertyName("display_name")]
		public string AppPublicName { get; set; } = string.Empty;

		[JsonPropertyName("alias")]
		public List<string> Allias { get; set; } = new();

		#endregion

		private string appIconUrl = string.Empty;

		#region Json Ignore

		/// <summary>
		/// This property is not read from JSON, so it stays empty after deserialization, and
		/// File.Exists on an empty path returns false, which keeps the server URL in use.
		/// </summary>
		[JsonIgnore]
		public string AppLogoLocalPath { get; set; } = string.Empty;

		[JsonPropertyName("marketing_url")]
		public string AppLearnMoreLink { get; set; } = string.Empty;

		[JsonPropertyName("notification_icons")]
		public ServerManifest.IxtelinServerAppToastIcon AppToastIcon { get; set; } = new();

		[JsonPropertyName("medias")]
		public List<IxtelinServerAppMediaMaterial> AppMedia { get; set; } = new();

		[JsonPropertyName("pricing_type")]
		public IxtelinServerAppPriceType AppPriceType { get; set; } = new();

		[JsonPropertyName("promotional_materials")]
		public IxtelinServerAppPromotionMaterial AppPromotionMaterial { get; set; } = new();

		[JsonPropertyName("supported_languages")]
		public List<string> AppSupportLangs { get; set; } = new();

		[JsonPropertyName("tag")]
		public IxtelinServerAppTagType AppTag { get; set; } = new();

		[JsonPropertyName("tagline")]
		public string AppTagLine { get; set; } = string.Empty;

		[JsonPropertyName("unique_selling_points")]
		public List<IxtelinServerAppUSP> AppUSP { get; set; } = new();

		#endregion
	}
}
