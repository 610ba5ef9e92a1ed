namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// An interface for the factory class for <see cref="AdminServer"/> objects. No needed for the client to use this directly.
    /// This interface is so that we can stub the dependent class more easily.
    /// </summary>
    public interface IAdminServerFactory
    {
        /// <summary>
        /// Creates a new <see cref="AdminServer"/> object, wrapping the passed connection configuration. If the connection configuration is null
        /// the class will create a default configuration.
        /// </summary>
        /// <param name="connectionConfiguration">The <see cref="IAdminServerConnectionConfiguration"/> object with the settings to use when connecting to the admin server.</param>
        /// <returns>The configured <see cref="IAdminServer"/> object.</returns>
        IAdminServer GetAdminServer(IAdminServerConnectionConfiguration connectionConfiguration);
    }
}
