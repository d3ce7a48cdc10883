using Microsoft.Win32;
using DalveLio.Core.Models.Manifest;
using System;
using System.Management;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// Reads BIOS info from the registry and completes missing values through WMI.
    /// Falls back to generic values when neither source provides data.
    /// </summary>
    public class IxtelinLaptopInfoHelper
    {
        /// <summary>
        /// Returns device info with maker, model and SKU never empty, and each capped at 20
        /// characters, or 9 for the SKU on an Ixtelin Blade.
        /// </summary>
        public static IxtelinLaptopInfo GetDeviceInfo()
        {
            // Try to get BIOS info directly from registry
            TryGetBIOSFromRegistry(out string systemManufacturer, out string systemProductName, out string systemSKU);

            // Try WMI only if some registry values are missing
            TryGetBIOSFromWMI(ref systemManufacturer, ref systemProductName, ref systemSKU);

            // Empty covers both a missing registry value and a WMI property that came back null.
            if (string.IsNullOrEmpty(systemManufacturer))
            {
                systemManufacturer = "Generic-MFR"; // fallback
            }

            if (string.IsNullOrEmpty(systemProductName))
            {
                systemProductName = "Generic-MDL";
            }

            if (string.IsNullOrEmpty(systemSKU))
            {
                systemSKU = "Generic-SKU";
            }

            // Cap at 20 characters, e.g. a 32-character maker string keeps only its first 20.
            if(systemManufacturer.Length > 20)
            {
                systemManufacturer = systemManufacturer.Substring(0, 20);
            }

            if (systemProductName.Length > 20)
            {
                systemProductName = systemProductName.Substring(0, 20);
            }

            // The match ignores case, so "ixtelin" and "Blade" also qualify; only this
            // maker-and-model pair gets the shorter SKU limit.
            if (systemManufacturer.ToUpper().Contains("IXTELIN") && systemProductName.ToUpper().Contains("BLADE"))
            {
                // Keeps the first 9 characters of the SKU, e.g. a 12-character SKU loses its last
                // 3.
                if (systemSKU.Length > 9)
                {
                    systemSKU = systemSKU.Substring(0, 9);
                }
            }
            else
            {
                if (systemSKU.Length > 20)
                {
                    systemSKU = systemSKU.Substring(0, 20);
                }
            }

            IxtelinLaptopInfo info = new IxtelinLaptopInfo
            {
                OS = EnvironmentVar.OSName,
                OSVer = EnvironmentVar.OSMajorVersion,
                Locale = EnvironmentVar.Locale,
                Arch = EnvironmentVar.CpuArchtecture,
                Mfr = systemManufacturer,
                Model = systemProductName,
                SKU = systemSKU
            };

            return info;
        }

        /// <summary>
        /// Always assigns all three outputs, as empty strings when the key, a value or registry
        /// access is missing.
        /// </summary>
        private static void TryGetBIOSFromRegistry(out string systemManufacturer, out string systemProductName, out string systemSKU)
        {
            systemManufacturer = string.Empty;
            systemProductName = string.Empty;
            systemSKU = string.Empty;

            try
            {
                using (RegistryKey biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (biosKey != null)
                    {
                        // A value stored as a non-string type becomes empty here, so WMI gets a
                        // chance to fill it.
                        systemManufacturer = biosKey.GetValue("SystemManufacturer") as string ?? string.Empty;
                        systemProductName = biosKey.GetValue("SystemProductName") as string ?? string.Empty;
                        systemSKU = biosKey.GetValue("SystemSKU") as string ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Registry unavailable → leave empty strings
            }
        }

        /// <summary>
        /// Fills only the values that are still empty; values already read from the registry are
        /// never overwritten.
        /// </summary>
        private static void TryGetBIOSFromWMI(ref string systemManufacturer, ref string systemProductName, ref string systemSKU)
        {
            // Skip the WMI query entirely when the registry supplied everything.
            if (!string.IsNullOrEmpty(systemManufacturer) && !string.IsNullOrEmpty(systemProductName) && !string.IsNullOrEmpty(systemSKU)) return;

            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    using (ManagementObjectCollection instances = mc.GetInstances())
                    {
                        foreach (ManagementObject obj in instances)
                        {
                            // Each returned object is disposed, including the one read before the
                            // break.
                            using (obj)
                            {
                                if (string.IsNullOrEmpty(systemManufacturer))
                                    systemManufacturer = obj.Properties["Vendor"]?.Value?.ToString() ?? string.Empty;

                                if (string.IsNullOrEmpty(systemProductName))
                                    systemProductName = obj.Properties["Name"]?.Value?.ToString() ?? string.Empty;

                                if (string.IsNullOrEmpty(systemSKU))
                                    systemSKU = obj.Properties["SKUNumber"]?.Value?.ToString() ?? string.Empty;

                                // Only the first product instance is used; later instances are
                                // never read.
                                break; // only first object
                            }
                        }
                    }
                }
            }
            catch
            {
                // WMI unavailable → keep current values
            }
        }

        private static string GetOSVer()
        {
            return EnvironmentVar.OSMajorVersion;
        }
    }
}
