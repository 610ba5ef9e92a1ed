/*
 * Exception type that LicensingService catches to clear the stored license before rethrowing it.
 */
using System;

namespace ElneNia.Utils.AlmeFen.Exceptions
{
    public class AlmefenActivationException : Exception
    {
        public AlmefenActivationException(string msg) : base(msg)
        {
        }
    }
}
