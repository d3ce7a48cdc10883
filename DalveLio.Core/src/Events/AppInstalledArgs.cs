using DalveLio.Core.Models;

namespace DalveLio.Core.Events
{
    /// <summary>
    /// Payload sent after an app is installed, updated or repaired.
    /// </summary>
    public class AppInstalledArgs
    {
        public AppInstalledArgs(IxtelinLocalApp app, InstallOverrideTypes overrideType)
        {
            App = app;
            OverrideType = overrideType;
        }

        public IxtelinLocalApp App { get; }
        public InstallOverrideTypes OverrideType { get; }
        /// <summary>
        /// Counts as an install for None and for Force; a value
        /// matching none of these three checks sets all three flags false.
        /// </summary>
        public bool IsInstall => OverrideType == InstallOverrideTypes.None || OverrideType == InstallOverrideTypes.Force;
        public bool IsUpdate => OverrideType == InstallOverrideTypes.PrimaryModule;
        public bool IsRepair => OverrideType == InstallOverrideTypes.All;
    }
}
