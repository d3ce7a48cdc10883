/*
 * Maps the parsed command-line configuration onto a StartupOption. Each switch that is present is
 * copied as a string or parsed with bool.Parse, and a missing switch keeps an empty or false
 * default. Three values are then derived: staging from the executable name, a beta tag from the
 * Name switch, and Culture from the system locale. Errors are logged and never thrown, so callers
 * always get an object back.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DalveLio.Core.Common;
using DalveLio.Core.Models;
using DalveLio.Hub;
using System;
using System.IO;
using System.Linq;


namespace DalveLio.Bootstrapper
{
    static class StartupOptionUtil
    {
        /// <summary>
        /// A null config returns plain defaults without the derived steps. An exception, such as
        /// bool.Parse on "--silent yes", stops the remaining assignments: earlier fields keep their
        /// values and later ones stay at their defaults. All derived steps are skipped too.
        /// </summary>
        public static StartupOption? ParseStartupOptions(IConfigurationRoot config, ILogger log)
        {
            StartupOption startupOption = new StartupOption();

            if (config is null)
            {
                return startupOption;
            }

            try
            {
                startupOption.Culture = config.GetSection("culture").Exists() ? config.GetSection("culture").Value : string.Empty;
                // bool.Parse accepts only "true" or "false" in any letter case; anything else
                // throws.
                startupOption.IsSilent = config.GetSection("silent").Exists() ? bool.Parse(config.GetSection("silent").Value) : false;
                startupOption.ShowDevice = config.GetSection("showdevice").Exists() ? bool.Parse(config.GetSection("showdevice").Value) : false;

                startupOption.EndPointHost = config.GetSection("host").Exists() ? config.GetSection("host").Value : string.Empty;
                startupOption.EndPointName = config.GetSection("ep").Exists() ? config.GetSection("ep").Value : string.Empty;
                startupOption.EndPointHash = config.GetSection("hash").Exists() ? config.GetSection("hash").Value : string.Empty;

                startupOption.IsInstall = config.GetSection("install").Exists() ? bool.Parse(config.GetSection("install").Value) : false;
                startupOption.IsUninstall = config.GetSection("uninstall").Exists() ? bool.Parse(config.GetSection("uninstall").Value) : false;

                startupOption.AppInternalName = config.GetSection("app").Exists() ? config.GetSection("app").Value : string.Empty;
                startupOption.Name = config.GetSection("name").Exists() ? config.GetSection("name").Value : string.Empty;

                startupOption.IsStaging = config.GetSection("staging").Exists() ? bool.Parse(config.GetSection("staging").Value) : false;
                startupOption.IsDeviceStaging = config.GetSection("devicestaging").Exists() ? bool.Parse(config.GetSection("devicestaging").Value) : false;
                startupOption.AdSource = config.GetSection("ad").Exists() ? bool.Parse(config.GetSection("ad").Value) : false;

                startupOption.IsBeta = config.GetSection("beta").Exists() ? bool.Parse(config.GetSection("beta").Value) : false;
                startupOption.BetaTag = config.GetSection("betatag").Exists() ? config.GetSection("betatag").Value : string.Empty;
                startupOption.IsDMQa = config.GetSection("dmqa").Exists() ? bool.Parse(config.GetSection("dmqa").Value) : false;
                startupOption.IsDMStaging = config.GetSection("dmstaging").Exists() ? bool.Parse(config.GetSection("dmstaging").Value) : false;

                // The values are lowered only for the log line and stay unchanged in the options.
                log.LogInformation("startupOptions.AppInternalName.fromSource:{0}", startupOption.AppInternalName.ToLower());
                log.LogInformation("startupOptions.Name:{0}", startupOption.Name.ToLower());

                // Mainly used to detect use lwi app exe file name to detect whether is op dev
                if (!startupOption.IsStaging && Environment.GetCommandLineArgs() != null && Environment.GetCommandLineArgs().Length > 0)
                {
                    // Used only when no staging switch set it: an executable named
                    // "DalveLio_Staging.exe" gives "dalvelio_staging", which contains "staging",
                    // so IsStaging becomes true.
                    startupOption.IsStaging = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]).ToLower().Contains("staging");
                }

                if (string.IsNullOrEmpty(startupOption.BetaTag))
                {
                    // An explicit betatag switch wins. Otherwise a tag found from Name also turns
                    // IsBeta on, even when the beta switch said false.
                    startupOption.BetaTag = GetBetaTag(startupOption.Name);
                    if (!string.IsNullOrEmpty(startupOption.BetaTag))
                    {
                        startupOption.IsBeta = true;
                    }
                }

                if (string.IsNullOrEmpty(startupOption.Culture))
                {
                    // An empty or missing culture switch falls back to the system locale.
                    startupOption.Culture = EnvironmentVar.Locale;
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }

            return startupOption;
        }

        static string ParseAppFromLaunchExe(string launchExeName)
        {
            string appInternalName = string.Empty;

            if (string.IsNullOrEmpty(launchExeName))
            {
                return appInternalName;
            }

            var targetKey = IxtelinAppNamesMapping.IxtelinShortNameMapping.Keys.FirstOrDefault(x => launchExeName.ToLower().Contains(x));

            if (targetKey is not null)
            {
                IxtelinAppNamesMapping.IxtelinShortNameMapping.TryGetValue(targetKey, out appInternalName);
                return appInternalName;
            }

            return appInternalName;
        }

        /// <summary>
        /// Matches by substring: the first key, in the dictionary's enumeration order, that occurs
        /// in the lowered name decides the tag. Keys therefore need to be lower case to match.
        /// </summary>
        static string GetBetaTag(string appName)
        {
            string betTag = string.Empty;

            if (string.IsNullOrEmpty(appName))
            {
                return betTag;
            }

            var targetKey = IxtelinAppNamesMapping.IxtelinBetaTagMapping.Keys.FirstOrDefault(x => appName.ToLower().Contains(x));

            if (targetKey is not null)
            {
                // The key came from the dictionary's own Keys, so this lookup succeeds and
                // overwrites the empty default.
                IxtelinAppNamesMapping.IxtelinBetaTagMapping.TryGetValue(targetKey, out betTag);
                return betTag;
            }

            return betTag;
        }
    }
}
