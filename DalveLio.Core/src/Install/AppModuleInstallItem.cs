using DalveLio.Core.Models;
using System;
using System.IO;

namespace DalveLio.Core.Install
{
    /// <summary>
    /// One module of a queued app: the server module to download and install, and its local
    /// record in the app's module list.
    /// </summary>
    internal class AppModuleInstallItem
    {
        private readonly IxtelinLocalApp _localApp;
        private IxtelinLocalAppModule? _localAppModule;

        public AppModuleInstallItem(IxtelinServerAppModule? serverAppModule, IxtelinLocalApp localApp, IxtelinLocalAppModule? localAppModule)
        {
            ServerAppModule = serverAppModule;
            _localApp = localApp;
            _localAppModule = localAppModule;
        }

        public IxtelinServerAppModule? ServerAppModule { get; set; }

        /// <summary>
        /// Setting it also puts the new record in the app's module list, so the install record
        /// written at the end holds it.
        /// </summary>
        public IxtelinLocalAppModule? LocalAppModule
        {
            get => _localAppModule;
            set
            {
                int index = _localAppModule == null ? -1 : _localApp.Modules.IndexOf(_localAppModule);
                if (index >= 0)
                {
                    _localApp.Modules[index] = value!;
                }
                else
                {
                    _localApp.Modules.Add(value!);
                }

                _localAppModule = value;
            }
        }

        public string Name => ServerAppModule?.ModuleInternalName ?? _localAppModule?.ModuleInternalName ?? string.Empty;

        /// <summary>
        /// The server module's version, or the local one when there is no server module.
        /// </summary>
        public Version? CurrentVersion => ServerAppModule != null
            ? (Version.TryParse(ServerAppModule.ModuleVersion, out var version) ? version : new Version())
            : _localAppModule?.ModuleVersion;

        public bool IsPrimary => ServerAppModule?.InstallIsPrimary ?? _localAppModule?.IsPrimary ?? false;

        public bool InstallRequireReboot => ServerAppModule?.InstallRequireReboot ?? false;

        public string DownloadURL => ServerAppModule?.DownloadUrl ?? string.Empty;

        public string InstallArguments => ServerAppModule?.InstallParameters ?? string.Empty;

        /// <summary>
        /// The install arguments followed by the install location argument; empty when the
        /// module names no install location.
        /// </summary>
        public string InstallLocationArguments => string.IsNullOrEmpty(ServerAppModule?.InstallLocation)
            ? string.Empty
            : $"{InstallArguments} {ServerAppModule.InstallLocation}".Trim();

        /// <summary>
        /// Name and version lead the cached file name, e.g. "core_1.2.0_setup.exe", so the files of
        /// other versions of the module can be told apart.
        /// </summary>
        public string GetInstallerFileName()
        {
            return $"{Name}_{CurrentVersion}_{Path.GetFileName(ServerAppModule?.InstallFullFileName)}";
        }

        /// <summary>
        /// Deletes the cached installers of this module older than the given version, or than
        /// this item's version when none is given. A file that cannot be deleted is left.
        /// </summary>
        public void TryDeleteTheOldInstallerFile(string folder, Version? version)
        {
            var keepFrom = version ?? CurrentVersion;

            try
            {
                foreach (var file in Directory.GetFiles(folder, Name + "_*"))
                {
                    var parts = Path.GetFileName(file).Substring(Name.Length + 1).Split('_');
                    if (Version.TryParse(parts[0], out var fileVersion) && fileVersion < keepFrom)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// An exit code the module's error mappings name gives that mapping's code; otherwise 0
        /// is success and any other code an unknown error.
        /// </summary>
        public InstallerErrorCodes ParseInstallerErrorCode(int exitCode)
        {
            if (ServerAppModule?.ErrorMapping != null && ServerAppModule.ErrorMapping.TryGetValue(exitCode.ToString(), out var mapping))
            {
                return mapping.GetLwiErrorCode();
            }

            return exitCode == 0 ? InstallerErrorCodes.None : InstallerErrorCodes.UnknownError;
        }

        public override string ToString()
        {
            return $"{Name}:{CurrentVersion}";
        }
    }
}
