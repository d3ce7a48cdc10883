using System;
using System.IO;

namespace DalveLio.Core.Common
{
    public class Config
    {
        // keep console exe to open installer2 with uninstall command that can call uninstall reason ui
        public static readonly string DalveLio2UninstallPathWithPara =
            $"{Path.Combine(@"C:\Windows\Installer", "Ixtelin", "installer2", "App", "DalveLio.exe")} /uninstall true";
        /// <summary>
        /// Scanned for account folders to pick the uuid sent with analytics events.
        /// </summary>
        public static readonly string IxtelinCentralAccountPath = @"C:\ProgramData\Ixtelin\Ixtelin Central\Accounts";
        /// <summary>
        /// Where the apps and devices registered for Ixtelin Central are recorded for its service
        /// to read. The DALVELIO_CENTRAL_REGISTRATION_PATH environment variable points it elsewhere.
        /// </summary>
        public static readonly string IxtelinCentralRegistrationPath =
            Environment.GetEnvironmentVariable("DALVELIO_CENTRAL_REGISTRATION_PATH") ?? @"C:\ProgramData\Ixtelin\Ixtelin Central\Registrations";
        public static readonly string IxtelinCentralProcName = @"IxtelinCentralService";

        public static readonly string AssemblyName = "DalveLio";

        /// <summary>
        /// The folder of the running program; the detect manager is extracted into it.
        /// </summary>
        public static readonly string LwiRunningAppPath = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string LwiTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "Installer2", "Temp");

        /// <summary>
        /// Stands in for %INSTALL_LOCATION% in a module's install arguments and launch path.
        /// </summary>
        public static readonly string IxtelinAppInstallPath = @"C:\Program Files\Ixtelin";

        /// <summary>
        /// An endpoint config file (InstallerConfiguration as XML) beside the program, or else in
        /// the shared data folder.
        /// </summary>
        public static readonly string EndpointConfigFile = Path.Combine(LwiRunningAppPath, "EndpointConfig.xml");
        public static readonly string EndpointConfigFile2 = @"C:\ProgramData\Ixtelin\Installer2\EndpointConfig.xml";

        /// <summary>
        /// When this file exists, its text goes with device image requests as the x-rzr-endpoint
        /// header.
        /// </summary>
        public static readonly string TestDeviceIndicatorFile = @"C:\ProgramData\Ixtelin\Installer2\TestDevice.txt";

        public static readonly string DetectManagerFileName = "IxtelinDetectManager.zip";

        /// <summary>
        /// Every server root is the environment variable DALVELIO_SERVER_ROOT when it is set, so
        /// a run or a test can point the program at one server; the production address otherwise.
        /// </summary>
        public static readonly string EndpointDiscoveryServerRootProduct = ServerRoot("https://discovery.example");
        public static readonly string DiscoveryServerRootStaging = ServerRoot("https://discovery-staging.example");
        public static readonly string ManifestServerRootProduct = ServerRoot("https://manifest.example");
        public static readonly string ManifestServerRootStaging = ServerRoot("https://manifest-staging.example");
        public static readonly string DeviceInfoServerRootProduct = ServerRoot("https://device.example");
        public static readonly string DeviceInfoServerRootStaging = ServerRoot("https://device-staging.example");
        public static readonly string DetectManagerServerRootProduct = ServerRoot("https://dm.example");
        public static readonly string DetectManagerServerRootQa = ServerRoot("https://dm-qa.example");
        public static readonly string DetectManagerServerRootStaging = ServerRoot("https://dm-staging.example");
        public static readonly string AppStatDataServerRoot = ServerRoot("https://stat.example");

        public static readonly string IxtelinSynapse4InternalName = IxtelinAppNamesConst.Anne;
        public static readonly string IxtelinSynapse4BetaInternalName = IxtelinAppNamesConst.AnneBeta;
        public static readonly string IxtelinChromaInternalName = IxtelinAppNamesConst.Chroma;
        public static readonly string IxtelinChromaBetaInternalName = IxtelinAppNamesConst.ChromaBeta;

        public static readonly string IxtelinLicensePageLink = "https://www.ixtelin.example/legal/software-license";
        public static readonly string CustomerSupportUrl = "https://support.ixtelin.example";
        public static readonly string IxtelinFacbookUrl = "https://facebook.example/ixtelin";
        public static readonly string IxtelinInstagramUrl = "https://instagram.example/ixtelin";
        public static readonly string IxtelinThreadsUrl = "https://threads.example/@ixtelin";
        public static readonly string IxtelinYoutubeUrl = "https://youtube.example/@ixtelin";
        public static readonly string IxtelinTiktokUrl = "https://tiktok.example/@ixtelin";
        public static readonly string IxtelinTwitchUrl = "https://twitch.example/ixtelin";
        public static readonly string IxtelinDiscordUrl = "https://discord.example/ixtelin";
        public static readonly string IxtelinInsiderUrl = "https://insider.ixtelin.example";
        public static readonly string IxtelinXUrl = "https://x.example/ixtelin";

        /// <summary>
        /// Toast logos of the error and restart toasts, beside the program.
        /// </summary>
        public static readonly string ToastIconForServerUnavailable = Path.Combine(LwiRunningAppPath, "Assets", "toast_server_unavailable.png");
        public static readonly string ToastIconForUnknownError = Path.Combine(LwiRunningAppPath, "Assets", "toast_unknown_error.png");
        public static readonly string ToastIconForRestartRequired = Path.Combine(LwiRunningAppPath, "Assets", "toast_restart_required.png");

        private static string ServerRoot(string productionRoot)
        {
            return Environment.GetEnvironmentVariable("DALVELIO_SERVER_ROOT") ?? productionRoot;
        }
    }
}
