/*
 * An exception carrying only a message. CreateRequest throws it for HTTP methods it cannot build.
 */
using System;

namespace Ixtelin.Analytics
{
    public class ClientNotSupportMethodException : Exception
    {
        public ClientNotSupportMethodException(string msg)
            : base(msg)
        {
        }
    }
}
