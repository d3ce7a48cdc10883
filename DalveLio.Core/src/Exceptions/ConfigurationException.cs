using System;

namespace DalveLio.Core.Exceptions
{
    /// <summary>
    /// An error in the installer configuration.
    /// </summary>
    public class ConfigurationException : Exception
    {
    }
}
