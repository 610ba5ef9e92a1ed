/*
 * Describes one configuration change: which property changed, its old and new values, and how much
 * of a live connection must be rebuilt.
 */
using System;

namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public enum ConfigurationChangedImpact
    {
        None,
        ResetCurrentConnection,
        ResetAllConnections,
        RestartApplication
    }

    public class ConnectionConfigurationChangedEventArgs : EventArgs
    {
        public string ChangedPropertyName { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public ConfigurationChangedImpact ChangeImpact { get; set; }
    }
}
