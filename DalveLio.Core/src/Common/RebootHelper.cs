using System.Diagnostics;

namespace DalveLio.Core.Common
{
    public static class RebootHelper
    {
        /// <summary>
        /// Restarts Windows at once.
        /// </summary>
        public static void Reboot()
        {
            // A zero delay restarts at once; the handle is disposed without waiting for the
            // process to exit.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { CreateNoWindow = true })?.Dispose();
        }
    }
}
