/*
 * Stores the client's connection settings and raises ConfigurationChanged whenever a setter
 * actually changes a value. Each event carries the property name, the old and new values, and how
 * much of a live connection must be rebuilt. The settings that make up the server URL (address,
 * base path, port, SSL, IPv6) are read and written under one static lock, which GetServerUrl also
 * holds, so it reads all five in one locked step. That lock is shared by all instances, and
 * setting a property to its current value raises nothing.
 */
using System;
using System.Runtime.CompilerServices;


namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public class ConnectionConfiguration : IConnectionConfiguration
    {
        /// <summary>
        /// Static, so every configuration instance shares it. The lock is re-entrant, which lets
        /// GetServerUrl call the locked getters while holding it.
        /// </summary>
        private static readonly object Lock = new object();

        private string _address;
        private string _basePath;
        private string _contentType;
        private uint _concurrentRequestLimit;
        private uint _portNumber;
        private uint _requestTimeout;
        private bool _keepAlive;
        private bool _useCompression;
        private bool _useCookies;
        private bool _useSsl;
        private bool _useIpV6;
        private bool _acceptAllCertificates;

        /// <summary>
        /// ResetAllConnections, because the certificate check lives on the HttpClientHandler, which
        /// only a full reset rebuilds.
        /// </summary>
        public bool AcceptAllCertificates
        {
            get { return _acceptAllCertificates; }
            set
            {
                if(_acceptAllCertificates != value)
                {
                    var oldValue = _acceptAllCertificates;
                    _acceptAllCertificates = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                }
            }
        }

        /// <summary>
        /// ResetCurrentConnection, because the keep-alive header is set on the HttpClient, so
        /// replacing the client is enough.
        /// </summary>
        public bool KeepAlive
        {
            get { return _keepAlive; }
            set
            {
                if(_keepAlive != value)
                {
                    var oldValue = _keepAlive;
                    _keepAlive = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetCurrentConnection);
                }
            }
        }

        public bool UseCompression
        {
            get { return _useCompression; }
            set
            {
                if(_useCompression != value)
                {
                    var oldValue = _useCompression;
                    _useCompression = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetCurrentConnection);
                }
            }
        }

        /// <summary>
        /// The URL-related setters raise the event while still holding the lock, so the handlers
        /// run inside it.
        /// </summary>
        public bool UseSsl
        {
            get { lock (Lock) { return _useSsl; } }
            set { lock (Lock) {
                    if(_useSsl != value)
                    {
                        var oldValue = _useSsl;
                        _useSsl = value;
                        OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                    }
                }
            }
        }

        public bool UseIpV6
        {
            get { lock (Lock) { return _useIpV6; } }
            set { lock (Lock) {
                    if (_useIpV6 != value)
                    {
                        var oldValue = _useIpV6;
                        _useIpV6 = value;
                        OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                    }
                }
            }
        }

        /// <summary>
        /// An empty or whitespace address falls back to the default host in GetServerUrl.
        /// </summary>
        public string Address
        {
            get { lock (Lock) { return _address; } }
            set { lock (Lock) {
                    if(_address != value)
                    {
                        var oldValue = _address;
                        _address = value;
                        OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                    }
                }
            }
        }

        /// <summary>
        /// Null falls back to the default base path, and GetServerUrl adds leading and trailing
        /// slashes as needed.
        /// </summary>
        public string BasePath
        {
            get { lock (Lock) { return _basePath; } }
            set
            {
                lock (Lock)
                {
                    if (_basePath != value)
                    {
                        var oldValue = _basePath;
                        _basePath = value;
                        OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                    }
                }
            }
        }

        /// <summary>
        /// A null or whitespace value makes the connection send the default Accept type.
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
            set
            {
                if(_contentType != value)
                {
                    var oldValue = _contentType;
                    _contentType = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetCurrentConnection);
                }
            }
        }

        /// <summary>
        /// A value of 0 writes no port into the URL, leaving the scheme's default.
        /// </summary>
        public uint PortNumber
        {
            get { lock (Lock) { return _portNumber; } }
            set
            {
                lock (Lock)
                {
                    if (_portNumber != value)
                    {
                        var oldValue = _portNumber;
                        _portNumber = value;
                        OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                    }
                }
            }
        }

        /// <summary>
        /// Given in seconds, with 0 meaning no timeout. It is applied when the HttpClient is
        /// rebuilt, hence ResetCurrentConnection.
        /// </summary>
        public uint RequestTimeout
        {
            get { return _requestTimeout; }
            set
            {
                if(_requestTimeout != value)
                {
                    var oldValue = _requestTimeout;
                    _requestTimeout = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetCurrentConnection);
                }
            }
        }

        /// <summary>
        /// Impact None: the limit is applied only when a client is next built, and 0 leaves the
        /// platform default.
        /// </summary>
        public uint ConcurrentRequestLimit
        {
            get { return _concurrentRequestLimit; }
            set
            {
                if(_concurrentRequestLimit != value)
                {
                    var oldValue = _concurrentRequestLimit;
                    _concurrentRequestLimit = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.None);
                }
            }
        }

        /// <summary>
        /// Cookie handling is a handler setting, so a change resets all connections.
        /// </summary>
        public bool UseCookies
        {
            get { return _useCookies; }
            set
            {
                if(_useCookies != value)
                {
                    var oldValue = _useCookies;
                    _useCookies = value;
                    OnConfigurationChanged(oldValue, value, ConfigurationChangedImpact.ResetAllConnections);
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's name, for example
        /// "UseSsl", so the setters pass only the values and the impact. Values are boxed to object
        /// for the event args.
        /// </summary>
        protected virtual void OnConfigurationChanged(object oldValue, object newValue,
            ConfigurationChangedImpact impact,
            [CallerMemberName] string propertyName = "")
        {
            ConfigurationChanged?.Invoke(this, new ConnectionConfigurationChangedEventArgs
            {
                ChangedPropertyName = propertyName,
                OldValue = oldValue,
                NewValue = newValue,
                ChangeImpact = impact
            });
        }

        /// <summary>
        /// Raised synchronously on the setting thread, with this configuration as sender.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        public string GetServerUrl()
        {
            lock (Lock)
            {
                var basePath = BasePath ?? Constants.DefaultSoltaRoServerBasePath;
                if (!basePath.StartsWith("/")) basePath = "/" + basePath;
                if (!basePath.EndsWith("/")) basePath += "/";

                var address = String.IsNullOrWhiteSpace(Address) ?
                    Constants.DefaultSoltaRoServerAddress :
                    Address;

                return (UseSsl ? "https://" : "http://") +
                       (UseIpV6 ? $"[{address}]" : address) +
                       (PortNumber != 0 ? $":{PortNumber}" : "") +
                       basePath;
            }
        }
    }
}
