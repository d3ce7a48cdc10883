/*
 * Boots the WPF user interface. The constructor picks a language tag from the startup culture,
 * swaps in a Noto Sans font for four East Asian cultures, and builds the dependency-injection
 * container into the static Services property. Run resolves the main window from that container
 * and checks for other processes with the same assembly name. It then either ends the UI or starts
 * navigation at the splash loading page. Services stays null until a UIStarter has been
 * constructed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using DalveLio.Hub;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Common;
using DalveLio.Core.Models;
using DalveLio.Core.Security;

using DalveLio.UI.Error;
using DalveLio.UI.Toast;
using DalveLio.UI.Navigation;
using DalveLio.UI.Language.Service;

using DalveLio.UI.View;
using DalveLio.UI.View.Controls;
using DalveLio.UI.View.Pages;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI
{
    public class UIStarter
    {
        private readonly ILogger _log;
        private readonly StartupOption _startupOptions;
        /// <summary>
        /// Static so code created outside the container can still resolve services; each new
        /// UIStarter replaces it.
        /// </summary>
        public static IServiceProvider Services { get; private set; }

        public UIStarter(ILogger log, StartupOption startupOptions)
        {
            _log = log;
            _startupOptions = startupOptions;

            // A culture that TryGetLanguageTagKey cannot map falls back to en-US, so
            // SetLanguageTag always receives a tag.
            if (!LanguageTags.TryGetLanguageTagKey(_startupOptions.Culture, out string userCulture))
                userCulture = "en-US";
            LanguageService.Initialize("/DalveLio.UI;component/Language/Resources", LanguageLocateModes.Embedded);
            LanguageService.SetLanguageTag(userCulture);

            // Only these four tags replace the font resources. For example, ja-JP points all ten
            // font keys below at one Noto Sans family, while en-US leaves the application's
            // defaults in place.
            if (userCulture == "zh-CN" || userCulture == "zh-TW" || userCulture == "ja-JP" || userCulture == "ko-KR")
            {
                FontFamily NotoSansFontFamily = new FontFamily(new Uri(@"pack://application:,,,/DalveLio.UI;component/Resources/Font/#NotoSans-VariableFont", UriKind.Absolute), "Noto sans");
                // Writing to Application.Current.Resources changes what lookups of these keys
                // return across the app, so Application.Current must exist before UIStarter is
                // constructed.
                Application.Current.Resources["IxtelinTextBlockFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinButtonFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinTextBoxFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinListBoxItemFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinComboBoxFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinComboBoxItemFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinTabItemFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinAppLabelFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinMenuItemFont"] = NotoSansFontFamily;
                Application.Current.Resources["IxtelinCheckBoxFont"] = NotoSansFontFamily;
            }

            Services = ConfigureServices();
        }

        private IServiceProvider ConfigureServices()
        {
            ServiceCollection services = new ServiceCollection();

            // The constructor's logger and options are registered as ready-made instances, so any
            // service can take them as constructor parameters.
            services.AddSingleton(_log);
            services.AddSingleton(_startupOptions);
            services.AddSingleton<IInstallerHub, InstallerHub>();

            services.AddSingleton<MainWindow>();
            services.AddSingleton<TopNavigationServiceWrapper>();
            // The factory forwards the interface to the concrete singleton, so
            // ITopNavigationService and TopNavigationServiceWrapper resolve to the same object.
            // The dialog, main navigation and transient notification wrappers repeat this pattern.
            services.AddSingleton<ITopNavigationService, TopNavigationServiceWrapper>(x => x.GetRequiredService<TopNavigationServiceWrapper>());
            services.AddSingleton<DialogServiceWrapper>();
            services.AddSingleton<IDialogService, DialogServiceWrapper>(x => x.GetRequiredService<DialogServiceWrapper>());
            services.AddSingleton<IPopupService, PopupService>();
            services.AddSingleton<MainWindowViewModel>();

            services.AddSingleton<MainNavigationServiceWrapper>();
            services.AddSingleton<IMainNavigationService, MainNavigationServiceWrapper>(x => x.GetRequiredService<MainNavigationServiceWrapper>());
            services.AddSingleton<TransientNotificationServiceWrapper>();
            services.AddSingleton<ITransientNotificationService, TransientNotificationServiceWrapper>(x => x.GetRequiredService<TransientNotificationServiceWrapper>());

            // Transient pages and popups are created fresh on every resolution, so no state
            // carries from one to the next.
            services.AddTransient<SplashLoadingPage>();
            services.AddTransient<SplashLicensePage>();
            services.AddTransient<SplashDevicePage>();
            // Scoped services resolved from the root provider returned below live as long as that
            // provider, behaving like singletons.
            services.AddScoped<MainPage>();
            services.AddTransient<InstallPage>();
            services.AddTransient<UninstallPage>();
            services.AddTransient<PopupUninstallFeedbackUserControl>();
            services.AddTransient<PopupCrossPromotionUserControl>();
            services.AddTransient<PopupErrorUserControl>();
            services.AddTransient<PopupUninstallSy3ForSy4UserControl>();
            services.AddTransient<PopupInstallSy4BetaUserControl>();
            services.AddTransient<PopupInstallChromaBetaUserControl>();
            services.AddTransient<PopupUninstallSy3ForSy4BetaUserControl>();
            services.AddTransient<PopupUninstallSy4BetaForSy4UserControl>();
            services.AddTransient<PopupUninstallSy4BetaForChromaUserControl>();
            services.AddTransient<PopupUninstallSy4ForSy4BetaUserControl>();
            services.AddTransient<PopupUninstallSy4ForChromaBetaUserControl>();

            services.AddTransient<SplashDeviceViewModel>();
            services.AddTransient<SplashLicenseViewModel>();
            services.AddTransient<SplashLoadingViewModel>();
            services.AddTransient<InstallingAppListDropdownViewModel>();
            services.AddTransient<InstallPageViewModel>();
            services.AddTransient<InstalledPageViewModel>();
            services.AddScoped<MainPageViewModel>();
            services.AddScoped<UninstallFeedbackViewModel>();

            services.AddSingleton(serviceProvider => new KinesisBigDataClient(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            // Init Ixtelin BigData
            services.AddSingleton<BigDataHelper>();
            services.AddSingleton<ToastNotificationHelper>();
            services.AddSingleton<UpdateRepairRecordService>();

            return services.BuildServiceProvider();
        }

        public void Run()
        {
            var mainWindow = Services.GetService<MainWindow>();
            // The window starts minimized only when ShowDevice is set and the Win32 check returns
            // false.
            if (_startupOptions.ShowDevice && !Win32.IsAppropriateToSendNotification(_log))
            {
                mainWindow.WindowState = WindowState.Minimized;
            }

            mainWindow.Show();

            // If another process shares this assembly's name, the main window is hidden while a
            // modal WarningWindow asks the user how to proceed.
            if (HasExistingLwi2Proc())
            {
                mainWindow.Hide();
                _log.LogInformation("From Uninstall, found exisitng lwi proc, ask user to kill existing lwi process");
                WarningWindow warningWindow = new WarningWindow();
                var result = warningWindow.ShowDialog();
                // ShowDialog returns a nullable bool. Only true kills the other processes; false
                // or null closes the main window and returns before any navigation.
                if (result == true)
                {
                    KillRunningLwi2Proc();
                }
                else
                {
                    mainWindow.Close();
                    return;
                }
            }

            mainWindow.Show();
            mainWindow.Navigate(typeof(SplashLoadingPage), null, true);
        }

        bool HasExistingLwi2Proc()
        {
            int currentLwiPid = Process.GetCurrentProcess().Id;
            // Processes are matched by name against Config.AssemblyName and this process's own id
            // is excluded, so a lone instance finds nothing.
            var procs = Process.GetProcessesByName(Config.AssemblyName).Where(p => p.Id != currentLwiPid);
            return procs != null && procs.Count() > 0;
        }

        void KillRunningLwi2Proc()
        {
            int currentLwiPid = Process.GetCurrentProcess().Id;
            // The list is queried again instead of reusing the earlier check, so it reflects the
            // processes running at kill time.
            var procs = Process.GetProcessesByName(Config.AssemblyName).Where(p => p.Id != currentLwiPid);
            if (procs != null && procs.Count() > 0)
            {
                procs.ToList().ForEach(p => p.Kill());
            }
        }
    }
}
