/*
 * Wraps one app as EventArgs, and App has no setter, so it is fixed at construction.
 */
using DalveLio.Core.Models;
using System;

namespace DalveLio.Core.Events
{
    public class AppUninstalledArgs : EventArgs
    {
        public AppUninstalledArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        public IxtelinLocalApp App { get; }
    }
}
