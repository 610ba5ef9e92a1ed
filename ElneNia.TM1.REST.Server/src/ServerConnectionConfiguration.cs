/*
 * Mutable connection settings that tell listeners when they change. Most setters compare the new
 * value with the stored one and, only on a real change, raise ConfigurationChanged with
 * NeedsRefresh set. SessionContext instead raises SessionContextChanged carrying the new context.
 * Name is fixed at construction, and the two non-REST port numbers are plain properties that raise
 * nothing.
 */
using System;
using ElneNia.HttpRecorder;
using ElneNia.HttpRecorder.Factories;

namespace ElneNia.TM1.REST.Server;

public class ServerConnectionConfiguration : IServerConnectionConfiguration
{
    
    private string _address;
    private string _basePath;
    private uint? _concurrentRequestLimit;
    private uint? _restPortNumber;
    private double? _requestTimeout;
    private bool _useCompression;
    private bool _useSsl;
    private bool _useIpV6;
    private bool _acceptAllCertificates;
    private IHarLoggingFactory _harLoggingFactory;
    private string _sessionContext;

    public const string DefaultAddress = "localhost";

    
    /// <summary>
    /// Every public constructor chains here, so each instance starts with base path "/api/v1/" and
    /// address "localhost"; no events fire because the fields are set directly.
    /// </summary>
    private ServerConnectionConfiguration()
    {
        _basePath = "/api/v1/";
        _address = DefaultAddress;
    }
    
    public ServerConnectionConfiguration(string name) : this()
    {
        Name = name;
    }

    /// <summary>
    /// When only a name is passed, overload resolution picks the single-parameter constructor, so
    /// this one runs only when useSsl is supplied; SSL stays off otherwise.
    /// </summary>
    public ServerConnectionConfiguration(string name, bool useSsl = false) : this(name)
    {
        _useSsl = useSsl;
    }

    public bool AcceptAllCertificates
    {
        get => _acceptAllCertificates;
        set
        {
            if (_acceptAllCertificates != value)
            {
                _acceptAllCertificates = value;
                OnConfigurationChanged();
            }
        }
    }

    public bool UseCompression
    {
        get => _useCompression;
        set
        {
            if (_useCompression != value)
            {
                _useCompression = value;
                OnConfigurationChanged();
            }
        }
    }

    public string SessionContext
    {
        get => _sessionContext;
        set
        {
            // String == compares by value, so assigning an equal string raises no event.
            if (_sessionContext != value)
            {
                _sessionContext = value;
                OnSessionContextChanged();
            }
        }
    }
    public bool UseSsl
    {
        get => _useSsl;
        set
        {
            if (_useSsl != value)
            {
                _useSsl = value;
                OnConfigurationChanged();
            }
        }
    }

    public bool UseIpV6
    {
        get => _useIpV6;
        set
        {
            if (_useIpV6 != value)
            {
                _useIpV6 = value;
                OnConfigurationChanged();
            }
        }
    }

    public string Address
    {
        get => _address;
        set
        {
            if (_address != value)
            {
                _address = value;
                OnConfigurationChanged();
            }
        }
    }

    public string Name { get; }

    public string BasePath
    {
        get => _basePath;
        set
        {
            if (_basePath != value)
            {
                _basePath = value;
                OnConfigurationChanged();
            }
        }
    }

    public uint? NonRestServerPortNumber { get; set; }

    public uint? NonRestClientPortNumber { get; set; }

    public uint? RestPortNumber
    {
        get => _restPortNumber;
        set
        {
            if (_restPortNumber != value)
            {
                _restPortNumber = value;
                OnConfigurationChanged();
            }
        }
    }
    
    public double? RequestTimeout
    {
        get => _requestTimeout;
        set
        {
            // Nullable comparison: going between null and a value, or between two different
            // values, counts as a change; null to null does not.
            if (_requestTimeout != value)
            {
                _requestTimeout = value;
                OnConfigurationChanged();
            }
        }
    }
    public uint? ConcurrentRequestLimit
    {
        get => _concurrentRequestLimit;
        set
        {
            if (_concurrentRequestLimit != value)
            {
                _concurrentRequestLimit = value;
                OnConfigurationChanged();
            }
        }
    }

    public IHarLoggingFactory HarLoggingFactory
    {
        get => _harLoggingFactory;
        set
        {
            // The interface-typed comparison is by reference, so a different factory instance
            // counts as a change even if it behaves the same.
            if (_harLoggingFactory != value)
            {
                _harLoggingFactory = value;
                OnConfigurationChanged();
            }
        }
    }
    
    protected virtual void OnConfigurationChanged()
    {
        // Handlers receive plain EventArgs and must cast to
        // ServerConnectionConfigurationChangedEventArgs to read NeedsRefresh; with no subscribers
        // the null-conditional call does nothing.
        ConfigurationChanged?.Invoke(this, new ServerConnectionConfigurationChangedEventArgs
        {
            NeedsRefresh = true,
        });
    }
    
    protected virtual void OnSessionContextChanged()
    {
        // SessionContext is read after the field was updated, so NewContext is the value just
        // assigned.
        SessionContextChanged?.Invoke(this, new SessionContextChangedEventArgs
        {
            NewContext = SessionContext,
        });
    }

    // Event to notify that the configuration has changed
    public event EventHandler ConfigurationChanged;

    public event EventHandler SessionContextChanged;
}

public class ServerConnectionConfigurationChangedEventArgs : EventArgs
{
    public bool NeedsRefresh { get; set; }
}
