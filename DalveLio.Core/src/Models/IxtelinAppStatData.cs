using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// The app stat data the stat service keeps: each app's rating by its internal name.
	/// </summary>
	public class IxtelinAppStatData
	{
		[JsonPropertyName("ratings")]
		public Dictionary<string, double> AppRatings { get; set; } = new();
	}
}
