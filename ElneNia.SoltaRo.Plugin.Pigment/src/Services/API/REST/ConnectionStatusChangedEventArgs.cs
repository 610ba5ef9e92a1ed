/*
 * Event arguments that carry a single ConnectionStatusChange value to handlers.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST
{
    internal class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatusChange ConnectionStatus { get; set; }
    }
}
