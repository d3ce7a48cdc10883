using System.IO;

namespace DalveLio.Hub
{
    public class Config
    {
        // keep console exe to open installer2 with uninstall command that can call uninstall reason ui
        public static readonly string DalveLio2UninstallPathWithPara =
            $"{Path.Combine(@"C:\Windows\Installer", "Ixtelin", "installer2", "App", "DalveLio.exe")} /uninstall true";
        /// <summary>
        /// Scanned for account folders to pick the uuid sent with analytics events.
        /// </summary>
        public static readonly string IxtelinCentralAccountPath = @"C:\ProgramData\Ixtelin\Ixtelin Central\Accounts";
        public static readonly string IxtelinCentralProcName = @"IxtelinCentralService";
    }
}
