using System;
using System.Collections.Generic;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// Name tables shared by the whole program. The catalogue fills the internal/public maps and
    /// the hub the alias map; the others are built in.
    /// </summary>
    public static class IxtelinAppNamesMapping
    {
        /// <summary>
        /// Internal name to public name from the catalogue; keys ignore case.
        /// </summary>
        public static readonly Dictionary<string, string> InternalToPublicMapping = new(StringComparer.OrdinalIgnoreCase);

        public static readonly Dictionary<string, string> PublicToInternalMapping = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public names known without a catalogue.
        /// </summary>
        public static readonly Dictionary<string, string> InternalToPublicMappingLocal = new(StringComparer.OrdinalIgnoreCase)
        {
            [IxtelinAppNamesConst.Anne] = "Ixtelin Synapse",
            [IxtelinAppNamesConst.AnneBeta] = "Ixtelin Synapse Beta",
            [IxtelinAppNamesConst.Chroma] = "Ixtelin Chroma",
            [IxtelinAppNamesConst.ChromaBeta] = "Ixtelin Chroma Beta",
        };

        /// <summary>
        /// Alias (e.g. a launcher exe name) to internal name, both lower case.
        /// </summary>
        public static readonly Dictionary<string, string> AliasMapping = new();

        /// <summary>
        /// A lower-case part of a launcher name to the lower-case internal name it stands for.
        /// </summary>
        public static readonly Dictionary<string, string> IxtelinShortNameMapping = new()
        {
            ["synapse"] = "anne",
            ["chroma"] = "chroma",
        };

        /// <summary>
        /// A lower-case part of a launcher name to the beta tag the catalogue is asked for.
        /// </summary>
        public static readonly Dictionary<string, string> IxtelinBetaTagMapping = new()
        {
            ["beta"] = "beta",
        };
    }
}
