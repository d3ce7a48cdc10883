using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DalveLio.CompatibleV1.Central;
using Config = DalveLio.Core.Common.Config;

namespace DalveLio.CompatibleV1
{
    /// <summary>
    /// Records what is registered for Ixtelin Central under Config.IxtelinCentralRegistrationPath,
    /// where the Central service reads it: one JSON record per product in Products (name, version,
    /// display version, icon, endpoint, launch details and the modules by name), and the devices
    /// in the Devices.json list.
    /// </summary>
    public class UpdateUtil : IUpdateUtil
    {
        // The hub starts some of these calls without waiting for them (window mode), so every
        // read and write of a record takes this lock.
        private static readonly object _lock = new object();

        private static readonly JsonSerializerOptions serializeOptions = new JsonSerializerOptions { WriteIndented = true };

        public Task RegisterProduct(string productName, Version version)
        {
            return RegisterProductWithDisplayVersion(productName, version, version.ToString(), string.Empty);
        }

        /// <summary>
        /// A product registered again keeps its endpoint, launch details and modules.
        /// </summary>
        public Task RegisterProductWithDisplayVersion(string productName, Version version, string displayVersion, string iconPath)
        {
            UpdateRecord(productName, record =>
            {
                record["Name"] = productName;
                record["Version"] = version.ToString();
                record["DisplayVersion"] = displayVersion;
                record["IconPath"] = iconPath;
            });
            return Task.CompletedTask;
        }

        public Task SetEndpoint(string productName, string endpointName)
        {
            UpdateRecord(productName, record => record["Endpoint"] = endpointName);
            return Task.CompletedTask;
        }

        public void SetLaunchDetails(string productName, string launchPath, string launchParameters)
        {
            UpdateRecord(productName, record =>
            {
                record["LaunchPath"] = launchPath;
                record["LaunchParameters"] = launchParameters;
            });
        }

        public Task RegisterModule(string productName, string moduleName, Version version, UpdateModule module)
        {
            UpdateRecord(productName, record =>
            {
                var modules = record["Modules"] as JsonObject ?? new JsonObject();
                record["Modules"] = modules;
                modules[moduleName] = JsonSerializer.SerializeToNode(module);
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing the last module of a product removes the product's record.
        /// </summary>
        public Task RemoveModule(string productName, string moduleName)
        {
            lock (_lock)
            {
                var path = GetRecordPath(productName);
                if (File.Exists(path))
                {
                    var record = JsonNode.Parse(File.ReadAllText(path)).AsObject();
                    var modules = record["Modules"] as JsonObject;
                    modules?.Remove(moduleName);
                    if (modules == null || modules.Count == 0)
                    {
                        File.Delete(path);
                    }
                    else
                    {
                        File.WriteAllText(path, record.ToJsonString(serializeOptions));
                    }
                }
            }
            return Task.CompletedTask;
        }

        public Task RegisterDevice(Device device)
        {
            lock (_lock)
            {
                var path = Path.Combine(Config.IxtelinCentralRegistrationPath, "Devices.json");
                var devices = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsArray() : new JsonArray();
                devices.Add(JsonSerializer.SerializeToNode(device));
                Directory.CreateDirectory(Config.IxtelinCentralRegistrationPath);
                File.WriteAllText(path, devices.ToJsonString(serializeOptions));
            }
            return Task.CompletedTask;
        }

        private static string GetRecordPath(string productName)
        {
            return Path.Combine(Config.IxtelinCentralRegistrationPath, "Products", productName + ".json");
        }

        private static void UpdateRecord(string productName, Action<JsonObject> update)
        {
            lock (_lock)
            {
                var path = GetRecordPath(productName);
                var record = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
                update(record);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, record.ToJsonString(serializeOptions));
            }
        }
    }
}
