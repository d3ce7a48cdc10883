/*
 * Writes a two-device JSON list to a temporary file and points DETECT_MANAGER_DEVICES at it. It
 * then runs InitDetectManager on an InstallerHub whose constructor never ran, and checks the
 * IxtelinDeviceConnected events raised before DeinitDetectManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalveLio.Hub;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalveLio.Tests
{
    public class HubDeviceTests
    {
        // InstallerHub's constructor needs a WPF Application; device detection uses only the log,
        // so the hub is made without its constructor and given a log.
        [Fact]
        public async Task InitDetectManagerRaisesConnectedWithWhatTheWrapperReports()
        {
            var devices = Path.Combine(Path.GetTempPath(), "dalvelio-devices-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(devices, """
                [{ "VendorId": 5426, "ProductId": 132, "EditionId": 2, "LayoutId": 7, "Name": "Keyboard", "Edition": "Pro" },
                 { "VendorId": 5426, "ProductId": 133, "EditionId": 0, "Name": "Mouse", "Edition": "Standard" }]
                """);
            Environment.SetEnvironmentVariable("DETECT_MANAGER_DEVICES", devices);
            // GetUninitializedObject leaves every field at its default. Any field besides "log"
            // that detection touches would be null.
            var hub = (InstallerHub)RuntimeHelpers.GetUninitializedObject(typeof(InstallerHub));
            // GetField looks the field up by name. If "log" were renamed, it would return null and
            // SetValue would throw.
            typeof(InstallerHub).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hub, NullLogger.Instance);
            var connected = new List<IxtelinDeviceEventArgs>();
            hub.IxtelinDeviceConnected += (sender, args) => connected.Add(args);

            await hub.InitDetectManager();
            hub.DeinitDetectManager();

            Assert.Equal(2, connected.Count);
            Assert.True(connected[0].IsConnected);
            // EditionId maps to EID, and the first listed device gets handle 1.
            Assert.Equal(("Keyboard", 5426u, 132u, 2u, 7u, 1ul), (connected[0].DeviceName, connected[0].VID, connected[0].PID, connected[0].EID, connected[0].LayoutId, connected[0].Handle));
            // A device without a layout is reported with layout 0.
            Assert.Equal(("Mouse", 133u, 0u), (connected[1].DeviceName, connected[1].PID, connected[1].LayoutId));
        }
    }
}
