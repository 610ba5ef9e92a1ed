using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Exceptions
{
    /// <summary>
    /// User does not have rights to create TM1 objects
    /// </summary>
    [Serializable]
    public class UserCannotCreateObjectsException : ApplicationException
    {
        /// <summary>
        /// The inner exception is optional, and the message stays the same whether or not one is
        /// given.
        /// </summary>
        public UserCannotCreateObjectsException(Exception ex = null)
            : base("The current user does not have sufficient privileges to create SoltaRo objects on this Planning Analytics/TM1 server.", ex)
        {
            
        }
    }
}
