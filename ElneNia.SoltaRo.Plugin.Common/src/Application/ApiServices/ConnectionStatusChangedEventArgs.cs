/*
 * Event data that carries a connection's status change to handlers.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
public class ConnectionStatusChangedEventArgs : EventArgs
{
	public ConnectionStatusChange ConnectionStatus { get; set; }
}
