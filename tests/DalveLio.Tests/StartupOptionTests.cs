using System.Globalization;
using DalveLio.Bootstrapper;
using DalveLio.Hub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalveLio.Tests
{
    /// <summary>
    /// Switch lines parsed as App.OnStartup parses them. App then runs DoSilentTask when IsSilent
    /// (its uninstall branch when IsUninstall, else the install branch), and otherwise the window
    /// through UIStarter.
    /// </summary>
    public class StartupOptionTests
    {
        private static StartupOption Parse(params string[] args)
        {
            IConfigurationRoot configurationRoot = new ConfigurationBuilder()
                                                  .AddCommandLine(args, StartupOption.SwitchMappings)
                                                  .Build();
            return StartupOptionUtil.ParseStartupOptions(configurationRoot, NullLogger.Instance);
        }

        [Fact]
        public void SilentInstallLineGivesTheInstallOfTheApp()
        {
            var options = Parse("-silent", "true", "-install", "true", "-app", "Anne", "-name", "Ixtelin Synapse", "-culture", "ja-JP",
                "-ep", "qa", "-hash", "9f3c", "-host", "h1", "-staging", "true");

            // DoSilentTask: GetServerAppsAsync(options, false, "ja-JP"), then InstallAsync("Anne", false, "qa", "9f3c", true).
            Assert.True(options.IsSilent);
            Assert.True(options.IsInstall);
            Assert.False(options.IsUninstall);
            Assert.Equal("Anne", options.AppInternalName);
            Assert.Equal("Ixtelin Synapse", options.Name);
            Assert.Equal("ja-JP", options.Culture);
            Assert.Equal(("qa", "9f3c", "h1"), (options.EndPointName, options.EndPointHash, options.EndPointHost));
            Assert.True(options.IsStaging);
            Assert.False(options.IsBeta);
            Assert.Equal(string.Empty, options.BetaTag);
        }

        [Fact]
        public void SilentUninstallLineInDoubleDashFormGivesTheUninstall()
        {
            var options = Parse("--silent", "true", "--uninstall", "true", "--app", "Chroma", "--culture", "de-DE");

            // DoSilentTask: Uninstall("Chroma", true); AvoidMultipleInstance lets it run beside the window.
            Assert.True(options.IsSilent);
            Assert.True(options.IsUninstall);
            Assert.Equal("Chroma", options.AppInternalName);
            Assert.Equal("de-DE", options.Culture);
        }

        [Fact]
        public void WindowLineTakesDeviceSwitchesAndFallsBackToLocaleAndExeName()
        {
            var culture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                var options = Parse("-showdevice", "true", "-devicestaging", "true", "-dmqa", "true", "-dmstaging", "true", "-beta", "true");

                // UIStarter runs with these; no culture switch gives the UI culture of the machine.
                Assert.False(options.IsSilent);
                Assert.True(options.ShowDevice);
                Assert.True(options.IsDeviceStaging);
                Assert.True(options.IsDMQa);
                Assert.True(options.IsDMStaging);
                Assert.True(options.IsBeta);
                Assert.Equal("fr-FR", options.Culture);
                // Without -staging the exe name decides; the test host's name ("testhost") holds no "staging".
                Assert.False(options.IsStaging);
                Assert.True(Parse("--dmstaging", "true").IsDMStaging);
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void BetaTagComesFromTheNameUnlessGiven()
        {
            var fromName = Parse("-name", "Ixtelin Synapse Beta");
            var given = Parse("-name", "Ixtelin Synapse Beta", "-betatag", "rc");

            Assert.Equal("beta", fromName.BetaTag);
            Assert.True(fromName.IsBeta);
            Assert.Equal("rc", given.BetaTag);
            Assert.False(given.IsBeta);
        }

        [Fact]
        public void BadBoolKeepsEarlierValuesAndLeavesLaterOnesDefault()
        {
            var options = Parse("-culture", "fr-FR", "-silent", "true", "-uninstall", "1", "-app", "Anne");

            // The line meant a silent uninstall; App runs the silent install branch with no app.
            Assert.Equal("fr-FR", options.Culture);
            Assert.True(options.IsSilent);
            Assert.False(options.IsUninstall);
            Assert.Null(options.AppInternalName);
            Assert.Null(options.Name);
        }
    }
}
