using System.Collections.Generic;

namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// One record on the stream, serialized as JSON with these property names.
    /// </summary>
    public class IxtelinBigDataEvent
    {
        public string EventID { get; set; }

        public string IP { get; set; }

        public string SessionID { get; set; }

        public string UUID { get; set; }

        public string AppVersion { get; set; }

        public string DeviceFingerprint { get; set; }

        public double UnixTimestamp { get; set; }

        public string EventCategory { get; set; }

        public string EventAction { get; set; }

        public string EventLabel { get; set; }

        public long EventValue { get; set; }

        /// <summary>
        /// Extra key/value pairs for the event; values are plain objects, so their JSON shape
        /// depends on the runtime type of what is put in.
        /// </summary>
        public Dictionary<string, object> EventDimensions { get; set; }
    }
}
