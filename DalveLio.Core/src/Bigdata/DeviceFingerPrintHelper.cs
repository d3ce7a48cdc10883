using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DalveLio.Core.Bigdata
{
    /// <summary>
    /// Identifies the device in big data events without sending a hardware id itself.
    /// </summary>
    public static class DeviceFingerPrintHelper
    {
        /// <summary>
        /// SHA-256 (hex) of the machine's hardware UUID from WMI; empty when WMI gives none.
        /// Throws where WMI is unavailable.
        /// </summary>
        public static string GetDeviceFingerPrint()
        {
            string uuid = string.Empty;
            using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
            {
                using (ManagementObjectCollection instances = mc.GetInstances())
                {
                    foreach (ManagementObject obj in instances)
                    {
                        using (obj)
                        {
                            uuid = obj.Properties["UUID"]?.Value?.ToString() ?? string.Empty;
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(uuid))
            {
                return string.Empty;
            }

            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uuid)));
        }
    }
}
