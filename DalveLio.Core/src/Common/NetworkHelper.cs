using System;
using System.Net.NetworkInformation;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// Passes on the system's network availability changes.
    /// </summary>
    public static class NetworkHelper
    {
        public static event EventHandler<NetworkAvailabilityChangedEventArgs> NetworkAvailabilityChanged;

        static NetworkHelper()
        {
            // Hooked once per process, when the class is first touched; handlers receive the
            // system's sender with the new state.
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => NetworkAvailabilityChanged?.Invoke(sender, new NetworkAvailabilityChangedEventArgs(e.IsAvailable));
        }
    }
}
