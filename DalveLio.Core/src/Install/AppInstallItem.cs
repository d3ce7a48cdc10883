using DalveLio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalveLio.Core.Install
{
    /// <summary>
    /// One app in the install queue. Its status and error code live on the local app, so every
    /// event handler sees them there.
    /// </summary>
    internal class AppInstallItem : IDisposable
    {
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <param name="serverApp">Null for an uninstall whose manifest was not found.</param>
        public AppInstallItem(IxtelinServerApp? serverApp, IxtelinLocalApp localApp, InstallOverrideTypes overrideType)
        {
            LocalApp = localApp;
            OverrideType = overrideType;

            AppModuleInstallItems = serverApp != null
                ? serverApp.Modules.Select(x => new AppModuleInstallItem(x, localApp, localApp.Modules.Find(m => m.ModuleInternalName == x.ModuleInternalName))).ToList()
                : localApp.Modules.Select(x => new AppModuleInstallItem(null, localApp, x)).ToList();
        }

        public IxtelinLocalApp LocalApp { get; }

        public InstallOverrideTypes OverrideType { get; }

        public List<AppModuleInstallItem> AppModuleInstallItems { get; }

        public AppModuleInstallItem? PrimaryModuleInstallItem => AppModuleInstallItems.Find(x => x.IsPrimary);

        public string AppIneternalName => LocalApp.InternalName;

        public InstallStatus InstallStatus
        {
            get => LocalApp.InstallStatus;
            set => LocalApp.InstallStatus = value;
        }

        public InstallerErrorCodes InstallerErrorCode
        {
            get => LocalApp.InstallerErrorCode;
            set => LocalApp.InstallerErrorCode = value;
        }

        public string? UninstallerPath => LocalApp.PrimaryModule?.UninstallerPath;

        public string? UninstallArguments => LocalApp.PrimaryModule?.UninstallerArgs;

        public CancellationToken CT => _cts.Token;

        public void TryCancel()
        {
            try
            {
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// A fresh token for a job that starts again after a pause.
        /// </summary>
        public void ResetCancelToken()
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Sums the modules' download bytes and averages their install progress onto the app;
        /// the total counts download and install half each.
        /// </summary>
        public void CalculateTotalInstallProgress()
        {
            var progresses = AppModuleInstallItems.Select(x => x.LocalAppModule?.InstallProgress).Where(x => x != null).ToList();
            var appProgress = LocalApp.InstallProgress;

            appProgress.TotalDownloadBytes = progresses.Sum(x => x!.TotalDownloadBytes);
            appProgress.DownloadedBytes = progresses.Sum(x => x!.DownloadedBytes);
            appProgress.InstallProgressPercentage = progresses.Count == 0 ? 0 : progresses.Average(x => x!.InstallProgressPercentage);
            appProgress.TotalInstallProgressPercentage = (appProgress.DownloadProgressPercentage + appProgress.InstallProgressPercentage) / 2;
        }

        public void Dispose()
        {
            _cts.Dispose();
        }
    }
}
