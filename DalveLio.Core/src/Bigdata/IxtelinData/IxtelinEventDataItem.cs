using System.Collections.Generic;
using System.Linq;

namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// One event as the callers describe it; <see cref="KinesisBigDataClient"/> adds the rest
    /// (ids, address, version, fingerprint) when it sends it.
    /// </summary>
    public class IxtelinEventDataItem
    {
        public double UnixTimeStamp { get; set; }

        public string EventCategory { get; set; } = string.Empty;

        public string EventAction { get; set; } = string.Empty;

        public string EventLabel { get; set; } = string.Empty;

        public Dictionary<string, object> EventDimensions { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Stamps the item with the current time; the enum values and dimension keys are sent by
        /// name.
        /// </summary>
        public static IxtelinEventDataItem CreateDataItem(IxtelinEventCategory category, IxtelinEventAction action, IxtelinEventLabel label,
            Dictionary<IxtelinEventDimensionKey, object> dimensions)
        {
            return new IxtelinEventDataItem
            {
                UnixTimeStamp = KinesisBigDataClient.GetDefaultUnixTimestamp(),
                EventCategory = category.ToString(),
                EventAction = action.ToString(),
                EventLabel = label.ToString(),
                EventDimensions = dimensions?.ToDictionary(d => d.Key.ToString(), d => d.Value) ?? new Dictionary<string, object>(),
            };
        }
    }
}
