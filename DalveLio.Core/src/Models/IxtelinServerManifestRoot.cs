/*
 * Wraps the manifest payload found under the JSON "data" property, and starts with an empty
 * instance.
 */
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
    public class IxtelinServerManifestRoot
    {
        [JsonPropertyName("data")]
        public IxtelinServerManifestData Data { get; set;  } = new IxtelinServerManifestData();
    }
}
