/*
 * Holds the default and uninstalled toast icon URLs read from JSON, each paired with a local path
 * property that has no JSON name attribute and starts empty.
 */
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models.ServerManifest
{
    public class IxtelinServerAppToastIcon
    {
        [JsonPropertyName("default_url")]
        public string DefaultIconUrl { get; set; } = string.Empty;
        public string DefaultIconLocalPath { get; set; } = string.Empty;
        [JsonPropertyName("uninstalled_url")]
        public string UninstalledIconUrl { get; set; } = string.Empty;
        public string UninstalledIconLocalPath { get; set; } = string.Empty;
    }
}
