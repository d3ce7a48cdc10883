/*
 * Builds the shared ILogger on Serilog with a rolling file sink, creates the analytics client, and
 * reads the running assembly's version. The App constructor calls SetupLogger and SetupAnalytics
 * once each, before the exception handlers exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

using Ixtelin.Analytics;
using DalveLio.Core.Security;

using Microsoft.Extensions.Logging;

using Serilog;
using Serilog.Core;
using Serilog.Enrichers;
using Serilog.Events;
using Serilog.Extensions.Logging;

using ILogger = Microsoft.Extensions.Logging.ILogger;
using DalveLio.Hub.Security;

namespace DalveLio.Bootstrapper
{
    static class LogUtil
    {
        /// <summary>
        /// Returns null on any failure; the exception goes only to Trace, because no logger exists
        /// yet.
        /// </summary>
        public static ILogger? SetupLogger()
        {
            ILogger? log = null;
            try
            {

                // The minimum level is Verbose but the file sink keeps Debug and above. Each file
                // is capped at 5 MB, and 31 files are retained. shared lets more than one process
                // write to the same file.
                Logger logger = new LoggerConfiguration()
                    .Enrich.WithThreadId()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(Config.LogFileFullPath, restrictedToMinimumLevel: LogEventLevel.Debug, fileSizeLimitBytes: 5 * 1024 * 1024, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} <{ThreadId}> [{Level:u3}] {Message:l} {NewLine}{Exception}")
                    .CreateLogger();

                // Reading Config.LogPath here also creates the folder when it is missing.
                SecurityUtil.RemoveUserAccessPermission(Config.LogPath);
                log = new LoggerFactory().AddSerilog(logger).CreateLogger(Config.AppName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }

            return log;
        }

        public static IxtelinAnalytics SetupAnalytics()
        {
            var ixtelinAnalytic = new IxtelinAnalytics(Config.IxtelinAnalyticsUrl, null, Config.IxtelinAnalyticsAppName, GetAsmVersion(), null, null,
                null, null, false);

            // Keep-alive is on for the whole process life; the client is never disposed here.
            ixtelinAnalytic.SetKeepAlive(true);
            return ixtelinAnalytic;
        }
        public static Version GetAsmVersion()
        {
            // Takes the file version, not the assembly version used below, so the two can differ;
            // the Version constructor throws if FileVersion is not in dotted numeric form.
            return new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        public static string GetAsmVersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

    }
}
