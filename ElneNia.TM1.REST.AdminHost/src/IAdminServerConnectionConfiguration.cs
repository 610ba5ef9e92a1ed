using System;
using System.Net.Http;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// Interface used to specify the configuration for an <see cref="IAdminServer"/> object.
    /// </summary>
    public interface IAdminServerConnectionConfiguration
    {
        /// <summary>
        /// True if using SSL (https), false otherwise (http).
        /// </summary>
        bool UseSsl { get; set; }

        /// <summary>
        /// True if the Address is an IPv6 address and false otherwise.
        /// </summary>
        bool UseIpV6 { get; set; }

        /// <summary>
        /// The Admin Server address, either IPv4, IPv6 or a simple String.
        /// If IPv6 is used then <see cref="UseIpV6"/> should be set to true.
        /// </summary>
        string Address { get; set; }

        /// <summary>
        /// The port that the Admin Host is listening on.
        /// </summary>
        uint Port { get; set; }

        /// <summary>
        /// This is an optional instance of a <see cref="DelegatingHandler"/> subclass that will be used to process the http messages.
        /// </summary>
        DelegatingHandler? MessageHandler { get; set; }

        /// <summary>
        /// Will be fired if any of the properties change that will affect the configuration for how the <see cref="AdminServer"/> communicates.
        /// </summary>
        event EventHandler ConnectionConfigurationChanged;
    }
}
