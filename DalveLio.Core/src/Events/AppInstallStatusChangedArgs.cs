/*
 * Carries an app and its InstallOverrideTypes value, from which three read-only flags classify the
 * operation as an install, an update or a repair.
 */
using DalveLio.Core.Models;
using System;

namespace DalveLio.Core.Events
{
    public class AppInstallStatusChangedArgs: EventArgs
    {
        public AppInstallStatusChangedArgs(IxtelinLocalApp app, InstallOverrideTypes overrideType)
        {
            App = app;
            OverrideType = overrideType;
        }

        public IxtelinLocalApp App { get; set; }

        public InstallOverrideTypes OverrideType { get; }
        /// <summary>
        /// Only None counts as an install here, so Force or any other unmatched value leaves all
        /// three flags false.
        /// </summary>
        public bool IsInstall => OverrideType == InstallOverrideTypes.None;
        public bool IsUpdate => OverrideType == InstallOverrideTypes.PrimaryModule;
        public bool IsRepair => OverrideType == InstallOverrideTypes.All;
    }
}
