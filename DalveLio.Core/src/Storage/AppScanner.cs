using System;
using DalveLio.Core.Common;
using DalveLio.Core.Models;

namespace DalveLio.Core.Storage
{
    /// <summary>
    /// Finds what is really installed: each module's version is read from the registry value the
    /// manifest names for it.
    /// </summary>
    public static class AppScanner
    {
        /// <summary>
        /// True when the app's primary module is found installed.
        /// </summary>
        public static bool ScanApp(IxtelinLocalApp localApp)
        {
            return localApp?.PrimaryModule != null && ScanAppModule(localApp.PrimaryModule);
        }

        /// <summary>
        /// True when the module's version value is found and parses; the module then carries the
        /// installed version. A registry that cannot be read counts as not found.
        /// </summary>
        public static bool ScanAppModule(IxtelinLocalAppModule module)
        {
            if (string.IsNullOrEmpty(module.VersionRegistryKey) || string.IsNullOrEmpty(module.VersionRegistryValueName))
            {
                return false;
            }

            try
            {
                var value = RegistryHelper.GetRegistryValue(module.VersionRegistryKey, module.VersionRegistryValueName, string.Empty);
                if (value != null && Version.TryParse(value.ToString(), out var version))
                {
                    module.ModuleVersion = version;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
