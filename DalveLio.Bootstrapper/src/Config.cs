/*
 * Holds the fixed names and folder paths the bootstrapper uses. Logs and the temp folder live
 * under the common application data folder, and the caches live under the Windows folder given by
 * SystemRoot. Static readonly fields are set in textual order, so a field may only build on fields
 * declared above it, as LogFileFullPath does with logPath.
 */
using System;
using System.IO;
using System.Windows;
using Serilog;

namespace DalveLio.Bootstrapper
{
    public static class Config
    {
        /// <summary>
        /// Creates the log folder on every read if it is missing; a failure is written to the
        /// static Serilog logger and the path is returned anyway.
        /// </summary>
        public static string LogPath
        {
            get
            {
                try
                {
                    if (!Directory.Exists(logPath))
                        Directory.CreateDirectory(logPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
                return logPath;
            }
        }

        public static readonly string AppName = "DalveLio";
        public static readonly string AssemblyName = "DalveLio";
        /// <summary>
        /// Name of the named mutex; any launch that opens an existing mutex with this name treats
        /// itself as a second copy.
        /// </summary>
        public static readonly string AppNameForSingleInstance = $"DalveLio.2";

        static readonly string rootPathForIxtelin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin");
        static readonly string rootPathForIxtelinLWI = Path.Combine(rootPathForIxtelin, "Installer2");

        /// <summary>
        /// The whole folder is deleted recursively when the app exits.
        /// </summary>
        public static readonly string LwiTempPath = Path.Combine(rootPathForIxtelinLWI, "Temp");

        static readonly string logPath = Path.Combine(rootPathForIxtelinLWI, "Logs");
        
        /// <summary>
        /// With daily rolling, Serilog inserts the period between the underscore and the extension,
        /// so a new file starts each day.
        /// </summary>
        public static readonly string LogFileFullPath = Path.Combine(logPath, "lwi2_.log");

        /// <summary>
        /// The environment variable DALVELIO_SERVER_ROOT, when set, replaces the analytics server,
        /// as it does the servers of DalveLio.Core.Common.Config.
        /// </summary>
        public static readonly string IxtelinAnalyticsUrl = Environment.GetEnvironmentVariable("DALVELIO_SERVER_ROOT") ?? "https://analytics.example/v1";
        public static readonly string IxtelinAnalyticsAppName = "lwi2";

        // file & dir path in lwi running directory.
        public static readonly string windir = Environment.GetEnvironmentVariable("SystemRoot");
        /// <summary>
        /// Every cache folder below derives from SystemRoot, not from the per-user or common data
        /// folders above.
        /// </summary>
        public static readonly string LwiRunningPath = Path.Combine(windir, "installer", "Ixtelin", "installer2");
        public static readonly string ManifestCachePath = Path.Combine(LwiRunningPath, "ManifesetCache");
        public static readonly string DownloadCachePath = Path.Combine(LwiRunningPath, "DownloadCache");
        public static readonly string AppIconCachePath = Path.Combine(LwiRunningPath, "AppIconCache");
        public static readonly string AppMarketMediaCachePath = Path.Combine(LwiRunningPath, "MediaCache");
        public static readonly string DeviceImageCachePath = Path.Combine(LwiRunningPath, "DeviceImageCache");

        public static readonly string AppPromotionCachePath = Path.Combine(LwiRunningPath, "AppPromotionCache");
        public static readonly string AppPromotionCardCachePath = Path.Combine(LwiRunningPath, "AppPromotionCardCache");
        public static readonly string AppPromotionPopupCachePath = Path.Combine(LwiRunningPath, "AppPromotionPopupCache");

        public static readonly string AppUspCachePath = Path.Combine(LwiRunningPath, "AppUspCache");
    }
}
