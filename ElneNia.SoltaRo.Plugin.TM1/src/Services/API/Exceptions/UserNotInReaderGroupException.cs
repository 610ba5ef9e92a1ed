/*
 * Raised with a fixed message, and no inner exception, when the user may not view report data.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Exceptions
{
    [Serializable]
    public class UserNotInReaderGroupException : ApplicationException
    {
        public UserNotInReaderGroupException() : base("User does not have sufficient privileges to view report data")
        {
            
        }
    }
}
