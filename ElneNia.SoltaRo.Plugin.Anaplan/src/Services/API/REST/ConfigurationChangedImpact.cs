/*
 * Lists what a configuration change calls for, from None through resetting connections to
 * restarting the application.
 */
namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public enum ConfigurationChangedImpact
    {
        None,
        ResetCurrentConnection,
        ResetAllConnections,
        RestartApplication
    }
}
