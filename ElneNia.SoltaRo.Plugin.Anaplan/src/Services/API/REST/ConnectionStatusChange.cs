/*
 * Lists the connection state changes: connected, disconnected or reset.
 */
namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public enum ConnectionStatusChange
    {
        Connected,
        Disconnected,
        Reset
    }
}
