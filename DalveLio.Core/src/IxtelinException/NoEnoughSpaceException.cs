using System;

namespace DalveLio.Core.IxtelinException
{
    /// <summary>
    /// Thrown before a download when the disk lacks the room for it.
    /// </summary>
    public class NoEnoughSpaceException : Exception
    {
        public NoEnoughSpaceException() : base("There is not enough disk space for the download.")
        {
        }
    }
}
