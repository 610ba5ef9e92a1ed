/*
 * Event data describing one connection configuration change: the property name, its old and new
 * values, and the change's impact.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
public class ConnectionConfigurationChangedEventArgs : EventArgs
{
	public string ChangedPropertyName { get; set; }
	public object OldValue { get; set; }
	public object NewValue { get; set; }
	public ConfigurationChangedImpact ChangeImpact { get; set; }
}
