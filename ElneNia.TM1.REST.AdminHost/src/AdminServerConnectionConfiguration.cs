using System;
using System.Net.Http;

namespace ElneNia.TM1.REST.AdminHost
{
    /// An implementation of <see cref="IAdminServerConnectionConfiguration"/>
    /// used to specify all the possible fields when creating an <see cref="IAdminServer"/>.
    public class AdminServerConnectionConfiguration : IAdminServerConnectionConfiguration
    {
        /// <summary>
        /// Constant that represents the default TM1 Admin Server port when configured NOT to use SSL.
        /// </summary>
        public const uint DefaultPortNoSsl = 5895;

        /// <summary>
        /// Constant that represents the default TM1 Admin Server port when configured TO use SSL.
        /// </summary>
        public const uint DefaultPortSsl = 5898;

        /// <summary>
        /// Constant that represents the default address/hostname for the TM1 Admin Server.
        /// </summary>
        public const string DefaultAddress = "localhost";

        /// <summary>
        /// The port is not updated when UseSsl changes after construction; it has to be set
        /// separately.
        /// </summary>
        private uint _port;
        private string _address;
        private bool _useSsl;
        private bool _useIpV6;
        private DelegatingHandler? _messageHandler;

        /// <summary>
        /// Standard constructor for the class. An object using this constructor has the default port, which is the non-ssl admin server port and "localhost" address.
        /// </summary>
        public AdminServerConnectionConfiguration()
        {
            // The parameterless default constructor always gives the non-SSL default port and
            // never sets SSL.
            _port = DefaultPortNoSsl;
            _address = DefaultAddress;
        }

        /// <summary>
        /// Overload to indicate whether to use SSL (https) or not. This will configure the port to the correct default value if it is not subsequently set.
        /// Like the standard constructor, an object using this will have the default address of "localhost".
        /// </summary>
        /// <param name="useSsl">True to use SSL, false for http.</param>
        public AdminServerConnectionConfiguration(bool useSsl = false) : this()
        {
            // This runs after the chained parameterless constructor, so these values override its
            // defaults.
            _useSsl = useSsl;
            _port = useSsl ? DefaultPortSsl : DefaultPortNoSsl;
        }

        /// <summary>
        /// True if using SSL false otherwise (http).
        /// </summary>
        public bool UseSsl
        {
            get
            {
                return _useSsl;
            }

            set
            {
                // The event is raised only on an actual change, so setting the same value does not
                // invalidate any cache.
                if (_useSsl != value)
                {
                    _useSsl = value;
                    OnConnectionConfigurationChanged();
                }
            }
        }

        /// <summary>
        /// True if the Address property is an IPv6 Address and false otherwise.
        /// </summary>
        public bool UseIpV6
        {
            get
            {
                return _useIpV6;
            }
            set
            {
                if (_useIpV6 != value)
                {
                    _useIpV6 = value;
                    OnConnectionConfigurationChanged();
                }
            }
        }

        /// <summary>
        /// The Admin Server address, either IPv4, IPv6 or a simple String.
        /// If IPv6 is used then <see cref="UseIpV6"/> should be set to true.
        /// </summary>
        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                // The comparison is ordinal and case-sensitive, so a change in case alone still
                // raises the event.
                if (_address != value)
                {
                    _address = value;
                    OnConnectionConfigurationChanged();
                }
            }
        }

        /// <summary>
        /// The port that the Admin Host is listening on.
        /// </summary>
        public uint Port
        {
            get
            {
                return _port;
            }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    OnConnectionConfigurationChanged();
                }
            }
        }

        /// <summary>
        /// This is an optional instance of a <see cref="DelegatingHandler"/> subclass that will be used to process the http messages.
        /// </summary>
        public DelegatingHandler? MessageHandler
        {
            get
            {
                return _messageHandler;
            }
            set
            {
                // Reference comparison is used because handlers are compared by instance, not by
                // value.
                if (!ReferenceEquals(_messageHandler, value))
                {
                    _messageHandler = value;
                    OnConnectionConfigurationChanged();
                }
            }
        }

        // OO style event stuff:
        #region eventstuff
        /// <summary>
        /// Will be fired if any of the properties change that will affect the configuration for how the <see cref="AdminServer"/> communicates.
        /// </summary>
        public event EventHandler? ConnectionConfigurationChanged;

        /// <summary>
        /// Method used by the class to process the event and fire off anyone listening for it.
        /// </summary>
        protected virtual void OnConnectionConfigurationChanged()
        {
            // Listeners run synchronously on the thread that changed the property.
            ConnectionConfigurationChanged?.Invoke(this, new AdminServerConnectionConfigurationChangedEventArgs() { NeedsRefresh = true });
        }
        #endregion eventstuff
    }
}
