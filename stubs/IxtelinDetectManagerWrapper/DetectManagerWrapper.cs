// Stands in for the native device-detection library (the detect manager wrapper) that the hub
// loads on Windows. Instead of watching the USB bus, it reports the devices listed in the JSON
// file that the DETECT_MANAGER_DEVICES environment variable names, e.g.
// [{ "VendorId": 5426, "ProductId": 132, "EditionId": 2, "LayoutId": 1, "Name": "Keyboard", "Edition": "Pro" }]
// ("LayoutId" may be left out: the device then reports no layout).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IxtelinDetectManagerWrapper
{
    public delegate void DeviceDetectedEventHandler(bool isConnected, uint venderId, uint productId, uint editionId, uint layoutId, ulong handle);

    public static class DetectManagerWrapper
    {
        public static event DeviceDetectedEventHandler DeviceDetectedEvent;

        private static List<ListedDevice> devices = new List<ListedDevice>();

        /// <summary>
        /// Reads the device list and raises a connected event for each device in it; the handle is
        /// the device's place in the list, counted from 1.
        /// </summary>
        public static void Initialize()
        {
            var path = System.Environment.GetEnvironmentVariable("DETECT_MANAGER_DEVICES");
            devices = File.Exists(path) ? JsonSerializer.Deserialize<List<ListedDevice>>(File.ReadAllText(path)) : new List<ListedDevice>();
            for (var i = 0; i < devices.Count; i++)
            {
                var device = devices[i];
                DeviceDetectedEvent?.Invoke(true, device.VendorId, device.ProductId, device.EditionId, device.LayoutId ?? 0, (ulong)(i + 1));
            }
        }

        /// <summary>
        /// The product id carries the edition in its high 16 bits, as the hub packs it.
        /// </summary>
        public static string GetDeviceName(uint vid, uint pid, ulong handle) => Find(vid, pid, handle).Name;

        public static string GetDeviceEdition(uint vid, uint pid, ulong handle) => Find(vid, pid, handle).Edition;

        public static uint? GetDeviceLayout(uint vid, uint pid, ulong handle) => Find(vid, pid, handle).LayoutId;

        private static ListedDevice Find(uint vid, uint pid, ulong handle)
        {
            return devices.Where((d, i) => (ulong)(i + 1) == handle && d.VendorId == vid && ((d.EditionId << 16) + d.ProductId) == pid)
                .FirstOrDefault() ?? throw new KeyNotFoundException($"No device {vid:X4}:{pid:X8} with handle {handle}");
        }

        private class ListedDevice
        {
            public uint VendorId { get; set; }
            public uint ProductId { get; set; }
            public uint EditionId { get; set; }
            public uint? LayoutId { get; set; }
            public string Name { get; set; }
            public string Edition { get; set; }
        }
    }
}
