/*
 * Wraps one app as EventArgs, and App keeps a public setter, so it can be replaced later.
 */
using DalveLio.Core.Models;
using System;

namespace DalveLio.Core.Events
{
    public class InstallingAppAddedArgs : EventArgs
    {
        public InstallingAppAddedArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        public IxtelinLocalApp App { get; set; }
    }
}
