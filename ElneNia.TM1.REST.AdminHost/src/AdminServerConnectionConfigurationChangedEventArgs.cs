using System;

namespace ElneNia.TM1.REST.AdminHost

{
    /// <summary>
    /// Simple EventArgs subclass used to denote whether the server needs refreshing after the fact in the <see cref="AdminServerConnectionConfiguration.ConnectionConfigurationChanged"/> event.
    /// This is just a convenience class for future usage.
    /// </summary>
    public class AdminServerConnectionConfigurationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Will be true if this indicates that the client needs refreshing in some fashion. This should almost always be true.
        /// </summary>
        public bool NeedsRefresh { get; set; }
    }
}
