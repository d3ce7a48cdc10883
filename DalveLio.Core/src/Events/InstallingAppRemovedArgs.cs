/*
 * Wraps one app as EventArgs, and App can still be reassigned after construction.
 */
using DalveLio.Core.Models;
using System;

namespace DalveLio.Core.Events
{
    public class InstallingAppRemovedArgs : EventArgs
    {
        public InstallingAppRemovedArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        public IxtelinLocalApp App { get; set; }
    }
}
