namespace ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

/// <summary>
/// The status change a ConnectionStatusChangedEventArgs reports.
/// </summary>
public enum ConnectionStatusChange
{
	Connected,
	Disconnected,
	Reset
}
