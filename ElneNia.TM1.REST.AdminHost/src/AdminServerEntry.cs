namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// An implementation of <see cref="IAdminServerEntry"/> used as the return type for <see cref="IAdminServer.AdminServerEntries"/>.
    /// </summary>
    public class AdminServerEntry : IAdminServerEntry
    {
        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="name">Name of the server.</param>
        /// <param name="ipAddress">IPv4 Address.</param>
        /// <param name="ipAddressV6">IPv6 Address.</param>
        /// <param name="nonRestPort">Port number for the Legacy Port.</param>
        /// <param name="nonRestClientPort">Port number for the Legacy Client Port.</param>
        /// <param name="restPort">Port number for the REST port.</param>
        /// <param name="requireSsl">Whether or not SSL is required.</param>
        /// <param name="allowsClients">Whether or not the server allows client connections right now.</param>
        public AdminServerEntry(
            string name,
            string ipAddress,
            string ipAddressV6,
            int nonRestPort,
            int nonRestClientPort,
            int restPort,
            bool requireSsl,
            bool allowsClients)
        {
            // The strings are stored as given and may be null when the JSON field was missing.
            Name = name;
            IpAddress = ipAddress;
            IpAddressV6 = ipAddressV6;
            // Negative ports are clamped to 0 before the cast, so a negative int never wraps to a
            // large uint; for example -1 becomes 0.
            NonRestServerPortNumber = (uint)(nonRestPort < 0 ? 0 : nonRestPort);
            NonRestClientPortNumber = (uint)(nonRestClientPort < 0 ? 0 : nonRestClientPort);
            RestPortNumber = (uint)(restPort < 0 ? 0 : restPort);
            RequiresSsl = requireSsl;
            AcceptingClients = allowsClients;
        }

        /// <summary>
        /// Name of the server.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// IPv4 Address.
        /// </summary>
        public string IpAddress { get; }

        /// <summary>
        /// IPv6 Address.
        /// </summary>
        public string IpAddressV6 { get; }

        /// <summary>
        /// Port number for the Legacy Port.
        /// </summary>
        public uint NonRestServerPortNumber { get; }

        /// <summary>
        /// Port number for the Legacy Client Port.
        /// </summary>
        public uint NonRestClientPortNumber { get; }

        /// <summary>
        /// Port number for the REST port.
        /// </summary>
        public uint RestPortNumber { get; }

        /// <summary>
        /// Whether or not SSL is required.
        /// </summary>
        public bool RequiresSsl { get; }

        /// <summary>
        /// Whether or not the server allows client connections right now.
        /// </summary>
        public bool AcceptingClients { get; }
    }
}
