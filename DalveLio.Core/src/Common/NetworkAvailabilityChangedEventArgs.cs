using System;

namespace DalveLio.Core.Common
{
    /// <summary>
    /// Carries the new availability state; it can't be changed after creation.
    /// </summary>
    public class NetworkAvailabilityChangedEventArgs : EventArgs
    {
        public NetworkAvailabilityChangedEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }
}
