/*
 * Exception type raised with a message, optionally wrapping the exception that caused it.
 */
using System;

namespace DalveLio.Core.Bigdata
{
    public class IxtelinBigDataException : Exception
    {
        public IxtelinBigDataException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// The causing exception stays reachable through InnerException.
        /// </summary>
        public IxtelinBigDataException(string msg, Exception innerEx) : base(msg, innerEx)
        {
        }
    }
}
