using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// Facts about this machine and this program that requests and checks use.
    /// </summary>
    public static class EnvironmentVar
    {
        public static string Locale => CultureInfo.CurrentUICulture.Name;

        public static string OSName => RuntimeInformation.OSDescription;

        public static string OSMajorVersion => Environment.OSVersion.Version.Major.ToString();

        public static int CpuArchtecture => Environment.Is64BitOperatingSystem ? 64 : 32;

        /// <summary>
        /// The program name and the version of the running program, e.g. "DalveLio/2.1.0.5".
        /// </summary>
        public static string GetLwiVersionString()
        {
            return $"{Config.AssemblyName}/{(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version}";
        }

        /// <summary>
        /// Free bytes on the drive of the given path; an empty path means the drive this program
        /// runs from, which also holds its download cache.
        /// </summary>
        public static long GetAvailableSpace(string path)
        {
            var root = Path.GetPathRoot(string.IsNullOrEmpty(path) ? AppContext.BaseDirectory : path);
            return new DriveInfo(root).AvailableFreeSpace;
        }

        public static bool IsDiskSpaceEnough(long requiredBytes)
        {
            return GetAvailableSpace(string.Empty) > requiredBytes;
        }
    }
}
