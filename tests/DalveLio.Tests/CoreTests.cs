using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalveLio.Core;
using DalveLio.Core.Common;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Hub;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalveLio.Tests
{
    /// <summary>
    /// The stand-in at a fixed loopback address, which Core's server roots point at
    /// (DALVELIO_SERVER_ROOT, set when the test assembly loads, before Core's Config is read), so
    /// a test can stop it and start it again at the same address.
    /// </summary>
    public class CoreServerFixture : ServerFixture
    {
        /// <summary>
        /// FixedUrl is set once when the assembly loads and is used both as the --urls setting and
        /// as DALVELIO_SERVER_ROOT, so the server and Core agree on one address.
        /// </summary>
        public static string FixedUrl { get; private set; }

        [ModuleInitializer]
        internal static void PointCoreAtStandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            FixedUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("DALVELIO_SERVER_ROOT", FixedUrl);
        }

        public override string[] Settings => new[] { "--urls", FixedUrl };
    }

    public class CoreTests : IClassFixture<CoreServerFixture>
    {
        /// <summary>
        /// This is the limit for every event wait in Next. A missing event fails the test with a
        /// TimeoutException after 30 seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly CoreServerFixture _server;

        public CoreTests(CoreServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A core on its own folders; the data and download folders exist, as the hub makes them.
        /// On Linux a downloaded file is not executable, so the test
        /// does that part of the OS: the installer is marked executable when its app is waiting
        /// for install.
        /// </summary>
        private static DalveLioCore NewCore(string root = null)
        {
            // When a root is passed, the new core reuses an earlier core's folders. The offline
            // part of the catalogue test uses this to read that core's cache.
            root ??= Path.Combine(Path.GetTempPath(), "dalvelio-core-" + Guid.NewGuid().ToString("N"));
            string Folder(string name) => Path.Combine(root, name);
            Directory.CreateDirectory(Folder("data"));
            Directory.CreateDirectory(Folder("download"));
            // Only data and download are created here. The tests later find files under icons and
            // devices, which the core fills itself.
            var core = new DalveLioCore("", "", false, Folder("data"), Folder("download"), Folder("icons"), Folder("devices"), Folder("media"), Folder("usp"), Folder("promotion"), NullLogger.Instance);
            core.AppInstallStatusChanged += (sender, e) =>
            {
                // This handler runs on every status change and does nothing on Windows.
                // SetUnixFileMode sets the mode exactly, so each .sh file ends with only user
                // read, write and execute.
                if (e.App.InstallStatus.IsWaitForInstall() && !OperatingSystem.IsWindows())
                {
                    foreach (var file in Directory.GetFiles(Folder("download"), "*.sh"))
                    {
                        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    }
                }
            };
            return core;
        }

        /// <summary>
        /// RootOf goes two directory levels up. For example, root/icons/logo.png yields root.
        /// </summary>
        private static string RootOf(string path) => Path.GetDirectoryName(Path.GetDirectoryName(path));

        /// <summary>
        /// The folder the sample installer of the app installs into (its manifest's install parameter).
        /// </summary>
        private static string AppFolder(string name)
        {
            // The folder under /tmp is fixed and shared by every run. Clearing it first means any
            // file found afterwards came from this test's install.
            var folder = Path.Combine("/tmp/dalvelio-apps", name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            return folder;
        }

        private static Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool> match = null)
        {
            // With RunContinuationsAsynchronously, the awaiting test code does not run inline on
            // the thread that raised the event. TrySetResult ignores later matches, so the first
            // matching event wins, though the handler stays subscribed.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) =>
            {
                if (match == null || match(e))
                {
                    tcs.TrySetResult(e);
                }
            });
            // Callers create this task before starting the action and await it afterwards, because
            // an event raised before subscribing would be missed.
            return tcs.Task.WaitAsync(Timeout);
        }

        private int InstallerDownloads(string app) => _server.Recorder.To($"/files/{app}/{app}-setup.sh").Count(r => r.Method == "GET");

        [Fact]
        public async Task CatalogueComesWithMediaCachedAndAgainOfflineFromTheCache()
        {
            var core = NewCore();
            var apps = await core.GetServerAppsAsync(null);

            Assert.Equal(new[] { "Anne", "Chroma", "Lumen" }, apps.Select(x => x.AppInternalName));
            var anne = apps[0].Metadata;
            Assert.True(File.Exists(anne.AppLogoLocalPath));
            // After caching, the icon URL is expected to be replaced by the local logo path.
            Assert.Equal(anne.AppLogoLocalPath, anne.AppIconUrl);
            Assert.True(File.Exists(anne.AppMedia.Single().AppMediaLocalPath));
            Assert.True(File.Exists(anne.AppUSP.Single().USPIconLinkCache));
            Assert.Equal(Path.Combine(RootOf(anne.AppLogoLocalPath), "icons", "Anne_toast_uninstall.png"), anne.AppToastIcon.UninstalledIconLocalPath);
            Assert.True(File.Exists(anne.AppToastIcon.UninstalledIconLocalPath));
            Assert.True(File.Exists(apps[2].Metadata.AppPromotionMaterial.PromotionPopupImageLocalPath));
            Assert.Equal(4.7, apps[0].AppRating);
            Assert.Equal("Ixtelin Synapse", IxtelinAppNamesMapping.InternalToPublicMapping["anne"]);
            Assert.Equal("Lumen", IxtelinAppNamesMapping.PublicToInternalMapping["Ixtelin Lumen"]);

            // This stops the shared server. The finally block must start it again, or later tests
            // in the class would find nothing at the fixed address.
            await _server.DisposeAsync();
            try
            {
                var root = RootOf(anne.AppLogoLocalPath);
                // Offline mode on the same root reads the cached catalogue and media, and must
                // give the same local paths as the online run.
                var offline = await NewCore(root).GetServerAppsAsync(null, isOfflineMode: true);
                Assert.Equal(apps.Select(x => x.Metadata.AppLogoLocalPath), offline.Select(x => x.Metadata.AppLogoLocalPath));
                Assert.Equal(anne.AppMedia.Single().AppMediaLocalPath, offline[0].Metadata.AppMedia.Single().AppMediaLocalPath);

                // Online the catalogue fails without the server, except for an uninstall, which
                // reads the kept copy.
                await Assert.ThrowsAsync<HttpRequestException>(() => NewCore(root).GetServerAppsAsync(null));
                Assert.Equal(3, (await NewCore(root).GetServerAppsAsync(null, isUninstall: true)).Count);
            }
            finally
            {
                await _server.InitializeAsync();
            }
        }

        [Fact]
        public async Task PromotionAppsComeInDisplayOrderWithTheirCachedImages()
        {
            var core = NewCore();
            await core.GetServerAppsAsync(null);

            // Promotions for anne are keyed by display position, with chroma at 1 and lumen at 2.
            var promoted = await core.GetPromotionAppsAsync("anne");

            Assert.Equal(new[] { (1, "chroma"), (2, "lumen") }, promoted.OrderBy(x => x.Key).Select(x => (x.Key, x.Value.AppInternalName)));
            Assert.True(File.Exists(promoted[2].PromotionPopupImageLocalPath));
            // Lumen promotes no apps, so the result is an empty collection.
            Assert.Empty(await core.GetPromotionAppsAsync("Lumen"));
        }

        [Fact]
        public async Task DeviceInfoStatDataAndDetectManagerArrive()
        {
            var root = Path.Combine(Path.GetTempPath(), "dalvelio-core-" + Guid.NewGuid().ToString("N"));
            var core = NewCore(root);

            var device = await core.GetDeviceInfoAsync(default, 5426, 132, 0, 0);
            Assert.Equal(string.Empty, device.PluginDownloadUrl);
            Assert.True(File.Exists(Path.Combine(root, "devices", "5426_132_0_0.png")));
            Assert.Null(await core.GetDeviceInfoAsync(default, 1, 2, 3, 4));

            Assert.Equal(4.5, (await core.GetStatData()).AppRatings["Chroma"]);

            // Success is read from the returned true and from version.txt in the
            // IxtelinDetectManager folder under Config.LwiRunningAppPath.
            Assert.True(await core.GetLatestDetectManagerAsync());
            Assert.True(File.Exists(Path.Combine(Config.LwiRunningAppPath, "IxtelinDetectManager", "version.txt")));
        }

        [Fact]
        public async Task AppInstallsAndItsVerifiedInstallerIsNotDownloadedAgain()
        {
            var core = NewCore();
            var folder = AppFolder("Anne");
            // Every Next is created before InstallAsync so its handler is in place when the event
            // fires. The outcome is read from these events.
            var queued = Next<InstallingAppAddedArgs>(h => core.InstallingAppAdded += h);
            var progress = new ConcurrentQueue<double>();
            core.AppInstallProgressChanged += (sender, e) => progress.Enqueue(e.App.InstallProgress.TotalInstallProgressPercentage);
            var installed = Next<AppInstalledArgs>(h => core.AppInstalled += h);

            await core.InstallAsync("Anne");

            Assert.Equal("Anne", (await queued).App.InternalName);
            var app = (await installed).App;
            Assert.Equal(InstallStatus.ReadyToLaunch, app.InstallStatus);
            // Progress is a fraction: some reports fall strictly between 0 and 1, and the highest
            // report is exactly 1.
            Assert.Contains(progress, x => x > 0 && x < 1);
            Assert.Equal(1, progress.Max());
            Assert.True(File.Exists(Path.Combine(folder, "anne.sh")));
            Assert.Empty(core.GetInstallingApps());
            Assert.Equal(new Version(4, 0, 1), core.GetInstalledApps().Single().Version);

            // The count is taken before ForceInstallAsync. An equal count afterwards shows the
            // verified installer was reused without a new GET.
            var downloads = InstallerDownloads("anne");
            // A new Next is needed here, because the earlier task has already completed and would
            // return at once.
            installed = Next<AppInstalledArgs>(h => core.AppInstalled += h);
            await core.ForceInstallAsync("Anne");
            await installed;
            Assert.Equal(downloads, InstallerDownloads("anne"));
        }

        [Fact]
        public async Task WrongChecksumEndsInAFailedInstall()
        {
            // The served installer is changed on disk, so the download no longer verifies. The
            // finally block writes the original back for the other tests.
            var installer = Path.Combine(_server.DataPath, "files", "lumen", "lumen-setup.sh");
            var original = File.ReadAllText(installer);
            File.AppendAllText(installer, "# changed\n");
            try
            {
                var core = NewCore();
                // The match lets only a failed-download status complete this wait, so earlier
                // changes such as Downloading are skipped.
                var failed = Next<AppInstallStatusChangedArgs>(h => core.AppInstallStatusChanged += h, e => e.App.InstallStatus.IsDownloadFailed());

                await core.InstallAsync("Lumen");

                Assert.Equal(InstallerErrorCodes.InstallErrorDownloadFailed, (await failed).App.InstallerErrorCode);
                // The failed app stays in the installing list with FailedDownload, and nothing is
                // installed.
                Assert.Equal(InstallStatus.FailedDownload, core.GetInstallingApps().Single().InstallStatus);
                Assert.Empty(core.GetInstalledApps());
            }
            finally
            {
                File.WriteAllText(installer, original);
            }
        }

        [Fact]
        public async Task PausedDownloadResumesToTheEnd()
        {
            var core = NewCore();
            var folder = AppFolder("Chroma");
            // Interlocked.Increment makes only the first Downloading report pause the app. When
            // the download reports Downloading again after Resume, it is left alone.
            int pauses = 0;
            core.AppInstallStatusChanged += (sender, e) =>
            {
                if (e.App.InstallStatus.IsDownloading() && Interlocked.Increment(ref pauses) == 1)
                {
                    core.Pause(e.App.InternalName);
                }
            };
            var paused = Next<AppInstallStatusChangedArgs>(h => core.AppInstallStatusChanged += h, e => e.App.InstallStatus.IsPaused());
            var installed = Next<AppInstalledArgs>(h => core.AppInstalled += h);

            await core.InstallAsync("Chroma");

            Assert.Equal(InstallStatus.PausedDownload, (await paused).App.InstallStatus);
            // The download loop ends just after it reports the pause.
            await Task.Delay(200);
            // After the short wait, the same core finishes the download and raises AppInstalled.
            core.Resume("Chroma");
            Assert.Equal("Chroma", (await installed).App.InternalName);
            Assert.True(File.Exists(Path.Combine(folder, "chroma.sh")));
        }

        [Fact]
        public async Task CancelledDownloadLeavesTheQueue()
        {
            var core = NewCore();
            // The app is cancelled at its first Downloading report. It then leaves both lists, as
            // the asserts below check.
            core.AppInstallStatusChanged += (sender, e) =>
            {
                if (e.App.InstallStatus.IsDownloading())
                {
                    core.Cancel(e.App.InternalName);
                }
            };
            var removed = Next<InstallingAppRemovedArgs>(h => core.InstallingAppRemoved += h);

            await core.InstallAsync("Chroma");

            Assert.Equal(InstallStatus.CancelledInstall, (await removed).App.InstallStatus);
            Assert.Empty(core.GetInstallingApps());
            Assert.Empty(core.GetInstalledApps());
        }

        [Fact]
        public async Task InstalledAppUninstallsThroughItsUninstaller()
        {
            var core = NewCore();
            var folder = AppFolder("Chroma");
            // Chroma is installed first. The removal waits are created only afterwards so they
            // can't pick up anything from the install.
            var installed = Next<AppInstalledArgs>(h => core.AppInstalled += h);
            await core.InstallAsync("Chroma");
            await installed;
            var removed = Next<InstalledAppRemovedArgs>(h => core.InstalledAppRemoved += h);
            var uninstalled = Next<AppUninstalledArgs>(h => core.AppUninstalled += h);

            // Uninstall must remove the folder AppFolder gave the install, as the last assert
            // checks.
            await core.Uninstall("Chroma");

            Assert.Equal(InstallStatus.Uninstalled, (await uninstalled).App.InstallStatus);
            Assert.Equal("Chroma", (await removed).App.InternalName);
            Assert.Empty(core.GetInstalledApps());
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public async Task UninstallOrLaunchOfAnAppNotInstalledThrows()
        {
            var core = NewCore();

            // Launch throws at once, while Uninstall throws through its task; both give the same
            // message.
            Assert.Equal("The app Nope is not installed.", Assert.Throws<ApplicationException>(() => core.Launch("Nope")).Message);
            Assert.Equal("The app Nope is not installed.", (await Assert.ThrowsAsync<ApplicationException>(() => core.Uninstall("Nope"))).Message);
        }

        /// <summary>
        /// A catalogue at endpoint "other": the sample manifest with the given change.
        /// </summary>
        private void ServeOtherCatalogue(string from, string to)
        {
            // The discovery file for endpoint other names manifest other, which is the sample
            // catalogue.json with one text replaced. Both files stay in the data folder after the
            // test.
            File.WriteAllText(Path.Combine(_server.DataPath, "discovery", "other.json"), """{ "data": { "manifest_id": "other" } }""");
            File.WriteAllText(Path.Combine(_server.DataPath, "manifests", "other.json"),
                File.ReadAllText(Path.Combine(_server.DataPath, "manifests", "catalogue.json")).Replace(from, to));
        }

        [Fact]
        public async Task EndpointConfigFileChoosesTheCatalogue()
        {
            ServeOtherCatalogue("stand-in catalogue", "other catalogue");
            File.WriteAllText(Config.EndpointConfigFile, $"""
                <InstallerConfiguration>
                  <DiscoveryServerRoot>{CoreServerFixture.FixedUrl}</DiscoveryServerRoot>
                  <ManifestServerRoot>{CoreServerFixture.FixedUrl}</ManifestServerRoot>
                  <DiscoveryEndpointName>other</DiscoveryEndpointName>
                </InstallerConfiguration>
                """);
            try
            {
                var apps = await NewCore().GetServerAppsAsync(null);

                // The replaced text appearing in Anne's description shows that the other manifest
                // was read.
                Assert.Equal("Ixtelin Synapse sample app of the other catalogue.", apps[0].Metadata.AppFullDescription);
            }
            finally
            {
                File.Delete(Config.EndpointConfigFile);
            }
        }

        // As the hub reads the catalogue for the start: each alias leads to one app, the first
        // that declares it, whatever its letter case.
        [Fact]
        public async Task HubCatalogueKeepsASharedAliasForTheFirstApp()
        {
            // IxtelinAnne is added after every quoted ixtelinlumen in the manifest, so a second
            // app also declares that alias.
            ServeOtherCatalogue("\"ixtelinlumen\"", "\"ixtelinlumen\", \"IxtelinAnne\"");
            var options = new StartupOption { AppInternalName = "ixtelinanne", Name = string.Empty };
            // GetUninitializedObject skips the hub's constructor, and only these three private
            // fields are set through reflection. Renaming any of them breaks the test at GetField.
            var hub = (InstallerHub)RuntimeHelpers.GetUninitializedObject(typeof(InstallerHub));
            foreach (var (field, value) in new (string, object)[] { ("log", NullLogger.Instance), ("_installerCore", NewCore()), ("startupOptions", options) })
            {
                typeof(InstallerHub).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hub, value);
            }

            // The endpoint name selects the other catalogue. The hub then rewrites
            // options.AppInternalName from the alias ixtelinanne to the internal name anne.
            var apps = await hub.GetServerAppsAsync(new StartupOption { EndPointName = "other" });

            // Three apps come back, so the shared alias neither adds nor drops one.
            Assert.Equal(3, apps.Count);
            Assert.Equal("anne", options.AppInternalName);
        }
    }
}
