namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// An interface used as the return type for <see cref="IAdminServer.AdminServerEntries"/>.
    /// </summary>
    public interface IAdminServerEntry
    {
        /// <summary>
        /// Name of the server.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// IPv4 Address.
        /// </summary>
        string IpAddress { get; }

        /// <summary>
        /// IPv6 Address.
        /// </summary>
        string IpAddressV6 { get; }

        /// <summary>
        /// Port number for the Legacy Port.
        /// </summary>
        uint NonRestServerPortNumber { get; }

        /// <summary>
        /// Port number for the Legacy Client Port.
        /// </summary>
        uint NonRestClientPortNumber { get; }

        /// <summary>
        /// Port number for the REST port.
        /// </summary>
        uint RestPortNumber { get; }

        /// <summary>
        /// Whether or not SSL is required.
        /// </summary>
        bool RequiresSsl { get; }

        /// <summary>
        /// Whether or not the server allows client connections right now.
        /// </summary>
        bool AcceptingClients { get; }
    }
}
