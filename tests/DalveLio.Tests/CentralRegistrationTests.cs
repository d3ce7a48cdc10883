/*
 * Checks the per-product JSON record that UpdateUtil keeps in the Products folder under
 * Config.IxtelinCentralRegistrationPath. The module initializer points that path at a new temp
 * folder when the test assembly loads, before Config is read. The test registers a product, its
 * endpoint, its launch details and two modules, registers the product again at a new version, and
 * then removes the modules one at a time. The record must keep every field through the second
 * registration, lose each module's entry as it goes, and vanish with the last module.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DalveLio.CompatibleV1;
using DalveLio.Core.Common;
using Xunit;

namespace DalveLio.Tests
{
    public class CentralRegistrationTests
    {
        // Config reads the setting once, so it is set before any test touches Config.
        [ModuleInitializer]
        internal static void PointCentralAtTemp()
        {
            // A GUID in the folder name gives each run its own registration folder, so records
            // from earlier runs can't turn up.
            Environment.SetEnvironmentVariable("DALVELIO_CENTRAL_REGISTRATION_PATH", Path.Combine(Path.GetTempPath(), "dalvelio-central-" + Guid.NewGuid().ToString("N")));
        }

        // The calls and their order are those of InstallerHub.RegisterAppAsync and UnregisterAppAsync.
        [Fact]
        public async Task ProductIsRecordedWithModulesAndGoesWithItsLastModule()
        {
            var updateUtil = new UpdateUtil();
            // A random product name keeps this record apart from any other product file in the
            // folder.
            var product = "app" + Guid.NewGuid().ToString("N");
            var record = Path.Combine(Config.IxtelinCentralRegistrationPath, "Products", product + ".json");

            // Version and DisplayVersion start at 1.2. After the second registration both read
            // 1.3, while Endpoint, LaunchPath and Modules, set in between, are still present.
            await updateUtil.RegisterProductWithDisplayVersion(product, new Version(1, 2), "1.2", @"C:\App\app.ico");
            await updateUtil.SetEndpoint(product, "prod");
            updateUtil.SetLaunchDetails(product, @"C:\App\app.exe", string.Empty);
            foreach (var name in new[] { "core", "plugin" })
            {
                await updateUtil.RegisterModule(product, name, new Version(3, 0), new UpdateModule { Name = name, Version = new Version(3, 0), DisplayVersion = "3.0" });
            }
            // An update registers the product again: the new version, the rest kept.
            await updateUtil.RegisterProductWithDisplayVersion(product, new Version(1, 3), "1.3", @"C:\App\app.ico");

            var json = JsonNode.Parse(File.ReadAllText(record));
            Assert.Equal(product, (string)json["Name"]);
            Assert.Equal("1.3", (string)json["Version"]);
            Assert.Equal("1.3", (string)json["DisplayVersion"]);
            Assert.Equal(@"C:\App\app.ico", (string)json["IconPath"]);
            Assert.Equal("prod", (string)json["Endpoint"]);
            Assert.Equal(@"C:\App\app.exe", (string)json["LaunchPath"]);
            Assert.Equal("3.0", (string)json["Modules"]["plugin"]["Version"]);
            Assert.Equal("3.0", (string)json["Modules"]["core"]["DisplayVersion"]);

            // Removing core leaves plugin, so the file stays and only the core entry reads as
            // null. Removing plugin, the last module, deletes the whole file.
            await updateUtil.RemoveModule(product, "core");
            Assert.Null(JsonNode.Parse(File.ReadAllText(record))["Modules"]["core"]);
            await updateUtil.RemoveModule(product, "plugin");
            Assert.False(File.Exists(record));
        }
    }
}
