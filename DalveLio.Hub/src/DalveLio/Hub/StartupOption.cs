/*
 * Holds the settings an installer run starts with, most of them switches that can be given on the
 * command line. SwitchMappings ties each accepted switch spelling to the key of its setting.
 * GetServerAppsAsync on the installer hub takes one of these.
 */
using Ixtelin.Analytics;

namespace DalveLio.Hub
{
    public class StartupOption
    {
        public IxtelinAnalytics AnalyticTool;
        public string Culture { get; set; }
        public bool IsSilent { get; set; }
        public bool ShowDevice { get; set; }
        /// <summary>
        /// IsInstall defaults to true while IsUninstall defaults to false, and nothing here stops
        /// both from being true at once.
        /// </summary>
        public bool IsInstall { get; set; } = true;
        public bool IsUninstall { get; set; }
        public string EndPointName { get; set; } = "prod";
        public string EndPointHost { get; set; }
        public string EndPointHash { get; set; }
        public string AppInternalName { get; set; }
        public string Name { get; set; }
        public bool IsStaging { get; set; }
        public bool IsDeviceStaging { get; set; }
        public bool IsDMQa { get; set; }
        public bool IsDMStaging { get; set; }
        public bool AdSource { get; set; }
        public bool IsAutoLaunchAfterInstall { get; set; } = true;
        public bool IsOfflineMode { get; set; }
        public bool IsBeta { get; set; }
        public string BetaTag { get; set; } = string.Empty;
        /// <summary>
        /// Each key has a single-dash and a double-dash form that map to the same value. Lookups
        /// use the default case-sensitive comparer, so -Silent or --CULTURE find no entry.
        /// IsOfflineMode, AdSource and IsAutoLaunchAfterInstall have no entry in this table.
        /// </summary>
        public static readonly Dictionary<string, string> SwitchMappings =
        new Dictionary<string, string>()
        {
            { "-culture", "culture" },
            { "--culture", "culture" },
            { "-silent",        "silent" },
            { "--silent",       "silent" },
            { "-showdevice",    "showdevice" },
            { "--showdevice",   "showdevice" },
            { "-install",       "install" },
            { "--install",      "install" },
            { "-uninstall",     "uninstall" },
            { "--uninstall",    "uninstall" },
            { "-host",          "host" },
            { "--host",         "host" },
            { "-ep",            "ep" },
            { "--ep",           "ep" },
            { "-hash",          "hash" },
            { "--hash",         "hash" },
            { "-app",           "app" },
            { "--app",          "app" },
            { "-name",          "name" },
            { "--name",         "name" },
            { "-staging",       "staging" },
            { "--staging",      "staging" },
            { "-dmqa",          "dmqa" },
            { "--dmqa",         "dmqa" },
            { "-dmstaging",     "dmstaging" },
            { "--dmstaging",    "dmstaging" },
            { "-devicestaging", "devicestaging" },
            { "--devicestaging", "devicestaging" },
            { "-beta",          "beta" },
            { "--beta",         "beta" },
            { "-betatag",       "betatag" },
            { "--betatag",      "betatag" },
        };
    }
}
