/*
 * Holds one app read-only, and unlike the other argument classes it does not derive from
 * EventArgs.
 */
using DalveLio.Core.Models;

namespace DalveLio.Core.Events
{
    public class AppLaunchedArgs
    {
        public AppLaunchedArgs(IxtelinLocalApp app)
        {
            App = app;
        }

        public IxtelinLocalApp App { get; }
    }
}
