/*
 * Wraps one IxtelinLocalApp as EventArgs, and App stays publicly settable after construction.
 */
using DalveLio.Core.Models;
using System;

namespace DalveLio.Core.Events
{
    public class AppInstallProgressChangedArgs : EventArgs
    {
        public AppInstallProgressChangedArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        public IxtelinLocalApp App { get; set; }
    }
}
