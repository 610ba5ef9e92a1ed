using System.Collections.Generic;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// Interface that represents the relevant aspects of a TM1 Admin Server. 
    /// </summary>
    public interface IAdminServer
    {
        /// <summary>
        /// A flag that checks availability of the server (i.e. can it be connected to)
        /// </summary>
        bool Available { get; }

        /// <summary>
        /// The server entries retrieved from the Admin Server.
        /// </summary>
        List<IAdminServerEntry> AdminServerEntries { get; }

        /// <summary>
        /// Used to actively refresh the data from the fully configured admin server.
        /// </summary>
        void Refresh();

        /// <summary>
        /// The configuration object for establishing communication with the actual TM1 Admin Server.
        /// </summary>
        IAdminServerConnectionConfiguration ConnectionConfiguration { get; }
    }
}
