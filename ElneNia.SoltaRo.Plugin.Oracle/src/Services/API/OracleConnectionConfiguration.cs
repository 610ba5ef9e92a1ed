/*
 * Holds the settings for an Oracle connection and raises ConfigurationChanged whenever a setter
 * stores a value that differs from the current one. The event carries the property name, the old
 * and new values, and an impact level. Some setters tag their change as needing a new client or
 * new handlers, and the others use the default impact. Address and BasePath, and the server URL
 * built from them, are read and written under one static lock that every instance shares, while
 * the other properties take no lock.
 */
using System.Runtime.CompilerServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API;

internal class OracleConnectionConfiguration : IConnectionConfiguration
{
    private static readonly object Lock = new();
    private bool _acceptAllCertificates;
    private string _address;
    private string _basePath;
    private string _contentType;
    private uint _concurrentRequestLimit;
    private bool _keepAlive;
    private uint _portNumber;
    private uint _requestTimeout;
    private bool _useCompression;
    private bool _useCookies;
    private bool _useIpV6;
    private bool _useSsl;

    public event EventHandler ConfigurationChanged;

    public bool AcceptAllCertificates
    {
        get => _acceptAllCertificates;
        set => ChangeConfigurationProperty(value, ref _acceptAllCertificates);
    }

    public bool UseCompression
    {
        get => _useCompression;
        set => ChangeConfigurationProperty(value, ref _useCompression, ConfigurationChangedImpact.RecreateClient);
    }

    public bool UseSsl
    {
        get => _useSsl;
        set => ChangeConfigurationProperty(value, ref _useSsl);
    }

    public bool UseIpV6
    {
        get => _useIpV6;
        set => ChangeConfigurationProperty(value, ref _useIpV6);
    }

    public string Address
    {
        get
        {
            lock (Lock)
            {
                return _address;
            }
        }
        set
        {
            lock (Lock)
            {
                // The change event is raised while the lock is still held, so handlers run on the
                // setting thread inside the lock and already see the new value.
                ChangeConfigurationProperty(value, ref _address, ConfigurationChangedImpact.RecreateHandlers);
            }
        }
    }
    public string BasePath
    {
        get
        {
            lock (Lock)
            {
                return _basePath;
            }
        }
        set
        {
            lock (Lock)
            {
                ChangeConfigurationProperty(value, ref _basePath, ConfigurationChangedImpact.RecreateHandlers);
            }
        }
    }
    public string ContentType
    {
        get => _contentType;
        set => ChangeConfigurationProperty(value, ref _contentType, ConfigurationChangedImpact.RecreateClient);
    }

    public bool KeepAlive
    {
        get => _keepAlive;
        set => ChangeConfigurationProperty(value, ref _keepAlive, ConfigurationChangedImpact.RecreateClient);
    }

    public uint PortNumber
    {
        get => _portNumber;
        set => ChangeConfigurationProperty(value, ref _portNumber);
    }

    public uint RequestTimeout
    {
        get => _requestTimeout;
        set => ChangeConfigurationProperty(value, ref _requestTimeout, ConfigurationChangedImpact.RecreateClient);
    }

    public uint ConcurrentRequestLimit
    {
        get => _concurrentRequestLimit;
        set => ChangeConfigurationProperty(value, ref _concurrentRequestLimit);
    }

    public bool UseCookies
    {
        get => _useCookies;
        set => ChangeConfigurationProperty(value, ref _useCookies, ConfigurationChangedImpact.RecreateHandlers);
    }

    /// <summary>
    /// Old and new values are passed as object, so bool and uint values arrive boxed. Subclasses
    /// can override this to react before or instead of the event.
    /// </summary>
    protected virtual void OnConfigurationChanged(object oldValue, object newValue,
        ConfigurationChangedImpact impact, string propertyName = "")
    {
        ConfigurationChanged?.Invoke(this, new ConnectionConfigurationChangedEventArgs
        {
            ChangedPropertyName = propertyName,
            OldValue = oldValue,
            NewValue = newValue,
            ChangeImpact = impact
        });
    }

    public string GetServerUrl()
    {
        lock (Lock)
        {
            var basePath = BasePath ?? ".oraclecloud.com";
            return "https://" + Address + basePath;
        }
    }

    /// <summary>
    /// Equal values return without raising the event, so assigning the same value twice notifies
    /// only once. CallerMemberName fills in the name of the calling property, for example
    /// "Address".
    /// </summary>
    private void ChangeConfigurationProperty(string newValue, ref string currentVariable,
        ConfigurationChangedImpact impact = ConfigurationChangedImpact.None,
        [CallerMemberName] string propertyName = "")
    {
        // For strings, != compares contents, so an equal string held in a different instance
        // counts as no change.
        if (currentVariable != newValue)
        {
            var oldValue = currentVariable;
            currentVariable = newValue;
            OnConfigurationChanged(oldValue, newValue, impact, propertyName);
        }
    }

    private void ChangeConfigurationProperty(bool newValue, ref bool currentVariable,
        ConfigurationChangedImpact impact = ConfigurationChangedImpact.None,
        [CallerMemberName] string propertyName = "")
    {
        if (currentVariable != newValue)
        {
            var oldValue = currentVariable;
            currentVariable = newValue;
            OnConfigurationChanged(oldValue, newValue, impact, propertyName);
        }
    }

    private void ChangeConfigurationProperty(uint newValue, ref uint currentVariable,
        ConfigurationChangedImpact impact = ConfigurationChangedImpact.None,
        [CallerMemberName] string propertyName = "")
    {
        if (currentVariable != newValue)
        {
            var oldValue = currentVariable;
            currentVariable = newValue;
            OnConfigurationChanged(oldValue, newValue, impact, propertyName);
        }
    }
}
