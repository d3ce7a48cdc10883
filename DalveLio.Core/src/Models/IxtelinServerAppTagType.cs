/*
 * Keeps the raw tag code and display name read from the server JSON, and maps the code onto
 * IxtelinAppLocalTag through TagCode.
 */
using DalveLio.Core.Models.ServerManifest;
using System.Text.Json.Serialization;
namespace DalveLio.Core.Models
{
	public class IxtelinServerAppTagType
	{
		public IxtelinAppLocalTag TagCode
		{
			get
			{
				if (string.IsNullOrEmpty(Code))
				{
					return IxtelinAppLocalTag.None;
				}

				// The comparison lowercases the code first, so "New", "NEW" and "new" all give
				// NEW. Any other text, such as "hot", falls through to None.
				if (Code.ToLower() == "new")
				{
					return IxtelinAppLocalTag.NEW;
				}

				if (Code.ToLower() == "beta")
				{
					return IxtelinAppLocalTag.BETA;
				}

				return IxtelinAppLocalTag.None;
			}
		}

		#region Json

		[JsonPropertyName("code")]
		public string Code { get; set; } = string.Empty;

		[JsonPropertyName("name")]
		public string TagName { get; set; } = string.Empty;

		#endregion
	}
}
