/*
 * Runs the WPF start-up and shut-down of the installer. The constructor sets up, in order, the
 * logger, the analytics client, the global exception handlers and the cache-path application
 * properties. OnStartup turns the command-line switches into a StartupOption. It then enforces a
 * single running copy with a named mutex, which an uninstall skips. After that it either runs a
 * silent install or uninstall through the installer hub and shuts down, or hands the options to
 * UIStarter. The static log and analytics fields are shared by the exception handlers, and OnExit
 * deletes the temp folder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PInvoke;
using Ixtelin.Analytics;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Sinks.File;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;



namespace DalveLio.Bootstrapper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the named mutex stays referenced while the app runs; its name
        /// is what a second launch checks.
        /// </summary>
        static Mutex mutexForSingleInstance;
        /// <summary>
        /// Nullable because SetupLogger can return null, although the constructor replaces null
        /// with a logger that writes nothing.
        /// </summary>
        static ILogger? log;
        static IxtelinAnalytics analytics;
        static IInstallerHub installerHub;

        /// <summary>
        /// Set in OnStartup and read again by DoSilentTask, which runs after OnStartup has
        /// returned.
        /// </summary>
        StartupOption? startupOptions;

        /// <summary>
        /// Hides Application.Current with a typed version; the cast holds because this class is the
        /// running Application.
        /// </summary>
        public static new App Current { get { return (App)Application.Current; } }

        public App()
        {
            // The logger is created first so that every later step can log. If file logging could
            // not start, a logger that writes nothing takes its place.
            log = LogUtil.SetupLogger() ?? NullLogger.Instance;
            // Analytics must exist before the exception handlers are attached, because
            // HandleException reports through analytics.
            analytics = LogUtil.SetupAnalytics();
            // Current already refers to this instance here, because the base Application
            // constructor has run before this body.
            SetupExceptionHandler();
            // Properties.Add throws on a duplicate key, so this can run only once per Application.
            SetupGlobalConfig();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LogEnvrionmentInfo();

            try
            {

                // Any failure while parsing the switches is logged here, and startup goes on with
                // whatever options were produced, or as if no switches were given.
                var configBuilder = new ConfigurationBuilder();

                // The switch mappings turn command-line aliases into the keys ParseStartupOptions
                // reads, such as "silent" or "app".
                IConfigurationRoot configurationRoot = configBuilder
                                                      .AddCommandLine(e.Args, StartupOption.SwitchMappings)
                                                      .Build();

                // ParseStartupOptions catches its own parse errors and still returns an object, so
                // this catch is reached mostly by failures in Build or in the logging step.
                startupOptions = StartupOptionUtil.ParseStartupOptions(configurationRoot, log);
                LogStartupOptionsInfo(startupOptions);
            }
            catch (Exception ex)
            {
                log?.LogError(ex.ToString());
                // Parses again only when nothing was assigned; with an empty configuration every
                // option takes its default, and Culture falls back to the system locale.
                startupOptions ??= StartupOptionUtil.ParseStartupOptions(new ConfigurationBuilder().Build(), log);
            }

            // A false result means Shutdown has already been requested, so no window or silent
            // task may start.
            if (!AvoidMultipleInstance(startupOptions.IsUninstall))
            {
                return;
            }

            // DoSilentTask is async void, so OnStartup returns at its first await; the task itself
            // later shuts the app down.
            if (startupOptions is not null && startupOptions.IsSilent)
            {
                DoSilentTask();
                return;
            }

            // Hands the same analytics client to the UI, so UI reports go through the client
            // created in the constructor.
            startupOptions.AnalyticTool = analytics;
            UIStarter uiStarter = new UIStarter(log, startupOptions);
            uiStarter.Run();
        }



        protected override void OnExit(ExitEventArgs e)
        {
            // Runs on every orderly exit, including the early shutdown of a second copy; a failed
            // delete is only logged.
            log.LogInformation("Clear download cache");
            RemoveCacheFiles();

            log.LogInformation("LWI {@version} is exit", LogUtil.GetAsmVersionString());
            // The blank lines separate sessions in the shared log file, matching the banner
            // written at start-up.
            log.LogInformation("\n\n");
        }

        static void SetupExceptionHandler()
        {
            // Covers three sources: exceptions on any thread, exceptions on the UI dispatcher, and
            // faulted tasks nobody awaited.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Current.DispatcherUnhandledException += DispatcherOnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        }

        static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // ExceptionObject is typed as object, so the "as" cast yields null for a thrown value
            // that is not an Exception.
            HandleException(args.ExceptionObject as Exception);
        }

        static void DispatcherOnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // Marking it handled keeps the UI running after an exception on the dispatcher thread
            // instead of ending the process.
            args.Handled = true;
            HandleException(args.Exception);
        }

        static void TaskSchedulerOnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
        {
            // SetObserved stops the exception from escalating; GetBaseException unwraps the
            // AggregateException to its innermost cause.
            args.SetObserved();
            HandleException(args.Exception.GetBaseException());
        }

        static void HandleException(Exception exception)
        {
            log?.LogCritical(exception.ToString());
            // The report call is not awaited, so logging happens first and the report goes out in
            // the background.
            analytics.SendDiagnosticsReportAsync(exception, DiagnosticsReportTypes.Critical);
        }

        /// <summary>
        /// Returns false when another copy already runs; this one is then shutting down.
        /// </summary>
        bool AvoidMultipleInstance(bool isFromUninstall)
        {
            // An uninstall may run while another copy is open, so it neither takes nor checks the
            // mutex.
            if (isFromUninstall)
            {
                return true;
            }

            // initiallyOwned is true, so the first process creates and owns the mutex and gets
            // isNew true; a later launch opens the existing one and gets false.
            mutexForSingleInstance = new Mutex(true, Config.AppNameForSingleInstance, out bool isNew);

            if (!isNew)
            {
                log.LogInformation("Bring existing lwi 2 to front");
                BringExistingLwiToFront();

                log.LogError("Already running, exit");
                // Shutdown only queues the exit; the false return is what stops OnStartup from
                // going on.
                Current.Shutdown();
            }

            return isNew;
        }

        void BringExistingLwiToFront()
        {
            // Both copies share the process name, so the current PID is excluded to find the other
            // one.
            int currentLwiPid = Process.GetCurrentProcess().Id;

            Process otherLwiProcess = Process.GetProcessesByName(Config.AssemblyName)
                                              .Where(p => p.Id != currentLwiPid)
                                              .FirstOrDefault();

            if (otherLwiProcess is not null)
            {
                User32.SetForegroundWindow(otherLwiProcess.MainWindowHandle);
            }
        }

        void LoadResouces()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
            {
                string resourceName = $"DalveLio.App.Resource{new AssemblyName(args.Name).Name}.dll";

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream != null && stream != Stream.Null)
                    {
                        Byte[] assemblyData = new Byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    } 
                    else
                    {
                        return null;
                    }
                }
            });

        }

        void SetupGlobalConfig()
        {
            Properties.Add("ManifestCachePath", Config.ManifestCachePath);
            Properties.Add("DownloadCachePath", Config.DownloadCachePath);
            Properties.Add("AppIconCachePath", Config.AppIconCachePath);
            Properties.Add("AppMarketMediaCachePath", Config.AppMarketMediaCachePath);
            Properties.Add("DeviceImageCachePath", Config.DeviceImageCachePath);

            Properties.Add("AppPromotionCachePath", Config.AppPromotionCachePath);         
            Properties.Add("AppUspCachePath", Config.AppUspCachePath);
        }

        // Remove cache files when quit LWI.
        void RemoveCacheFiles()
        {
            // Deletes recursively; any failure, such as a file still in use, is logged at
            // Information and not rethrown, so exit goes on.
            if (Directory.Exists(Config.LwiTempPath))
            {
                try
                {
                    Directory.Delete(Config.LwiTempPath, true);
                }
                catch (Exception ex)
                {
                    log.LogInformation(ex.ToString());
                }
            }
        }
        void LogEnvrionmentInfo()
        {
            log.LogInformation("\n\n");
            log.LogInformation("---------------------------------------------------");
            log.LogInformation("LWI {@version} is starting", LogUtil.GetAsmVersionString());
            log.LogInformation("Windows Version: {0}", RuntimeInformation.OSDescription);
            log.LogInformation(".NET Framework Version: {0}", RuntimeInformation.FrameworkDescription);
            log.LogInformation("Windows Architecture: {0}", RuntimeInformation.OSArchitecture.ToString());
            log.LogInformation("App Architecture: {0}", RuntimeInformation.ProcessArchitecture.ToString());
        }

        /// <summary>
        /// Writes one line per option so a session's switches can be read back from the log file.
        /// </summary>
        void LogStartupOptionsInfo(StartupOption? startupOptions)
        {
            log.LogInformation("-----Command line args are below:-----");
            log.LogInformation("Culture:" + startupOptions.Culture);
            log.LogInformation("IsSilent:" + startupOptions.IsSilent);
            log.LogInformation("ShowDevice:" + startupOptions.ShowDevice);
            log.LogInformation("Install:" + startupOptions.IsInstall);
            log.LogInformation("Uninstall:" + startupOptions.IsUninstall);
            log.LogInformation("App:" + startupOptions.AppInternalName);
            log.LogInformation("Name:" + startupOptions.Name);
            log.LogInformation("IsBeta:" + startupOptions.IsBeta);
            log.LogInformation("IsStaing:" + startupOptions.IsStaging);
            log.LogInformation("IsDeviceStaging:" + startupOptions.IsDeviceStaging);
        }
        /// <summary>
        /// Subscribes to the hub's events before starting the operation, so no completion event can
        /// be missed. A TaskCompletionSource turns the event outcome into something to await.
        /// TrySet calls let the first outcome win and ignore later ones. Errors from the call and
        /// from the event are logged, and the app then shuts down.
        /// </summary>
        async void DoSilentTask()
        {
            installerHub = new InstallerHub(log, startupOptions);

            if (startupOptions.IsUninstall)
            {
                log.LogInformation("Start silent mode uninstall: {0}", startupOptions.AppInternalName);
                var tcs = new TaskCompletionSource<int>();

                installerHub.InstalledAppRemoved += (sender, e) =>
                {
                    //Set result success
                    tcs.TrySetResult(0);
                };

                installerHub.AppInstallStatusChanged += (sender, e) =>
                {
                    // Cancelling, install failure or UninstallFailed ends the wait with an
                    // exception, which the catch below logs.
                    if (e.App.InstallStatus.IsCancelling() || e.App.InstallStatus.IsInstallFailed() || e.App.InstallStatus == InstallStatus.UninstallFailed)
                    {
                        tcs.TrySetException(new ApplicationException($"Uninstall failed, status: {e.App.InstallStatus}"));
                    }
                };

                try
                {
                    await installerHub.Uninstall(startupOptions.AppInternalName, true);
                    // The first await covers starting the uninstall; this one waits for the
                    // InstalledAppRemoved or failure event.
                    await tcs.Task;
                }
                catch (Exception ex)
                {
                    log.LogError(ex.ToString());
                }

            }
            else
            {
                log.LogInformation("Start silent mode install: {0}", startupOptions.AppInternalName);

                var tcs = new TaskCompletionSource<int>();

                installerHub.AppInstalled += (sender, e) =>
                {
                    tcs.TrySetResult(0);
                };

                installerHub.AppInstallStatusChanged += (sender, e) =>
                {
                    if (e.App.InstallStatus.IsCancelling() || e.App.InstallStatus.IsInstallFailed() || e.App.InstallStatus.IsDownloadFailed())
                    {
                        tcs.TrySetException(new ApplicationException($"Install failed, status: {e.App.InstallStatus}"));
                    }
                };

                try
                {
                    // The server app list is fetched first; when it is null or empty, no install
                    // is tried and the method goes straight to shutdown.
                    var apps = await installerHub.GetServerAppsAsync(startupOptions, false, startupOptions.Culture, default(CancellationToken));

                    if (apps != null && apps.Count > 0)
                    {
                        // After ConfigureAwait(false) the rest of the method may run off the UI
                        // thread.
                        await installerHub.InstallAsync(startupOptions.AppInternalName, false, startupOptions.EndPointName, startupOptions.EndPointHash, true).ConfigureAwait(false);
                        await tcs.Task;
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex.ToString());
                }
            }

            // Shutdown must run on the UI thread, so it is marshalled through the dispatcher; the
            // exit code is 0 whether the task succeeded or failed.
            Current.Dispatcher.Invoke(() => { Application.Current.Shutdown(0); });
        }

    }
}
