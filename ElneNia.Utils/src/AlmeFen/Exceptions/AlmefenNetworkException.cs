/*
 * Exception type that carries only a message, which it passes to the base Exception.
 */
using System;

namespace ElneNia.Utils.AlmeFen.Exceptions
{
    public class AlmefenNetworkException : Exception
    {
        public AlmefenNetworkException(string msg) : base(msg)
        {
        }
    }
}
