using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// The factory class for <see cref="AdminServer"/> objects. No needed for the client to use this directly.
    /// </summary>
    public static class AdminServerFactory
    {
        /// <summary>
        /// Creates a new <see cref="AdminServer"/> object, wrapping the passed connection configuration. If the connection configuration is null
        /// the class will create a default configuration. A <see cref="NullLogger"/> instance is used for logging.
        /// </summary>
        /// <param name="connectionConfiguration">The <see cref="IAdminServerConnectionConfiguration"/> object with the settings to use when connecting to the admin server.</param>
        /// <returns>The configured <see cref="IAdminServer"/> object.</returns>
        public static IAdminServer GetAdminServer(
            IAdminServerConnectionConfiguration connectionConfiguration)
        {
            // We cannot allow a client logger for this factory method, not sure what the thread-safety implications are.
            return new AdminServer(connectionConfiguration);
        }
    }
}
