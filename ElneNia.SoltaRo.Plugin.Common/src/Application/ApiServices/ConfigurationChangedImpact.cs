namespace ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

/// <summary>
/// How far a change to a connection's configuration reaches, from nothing to a restart.
/// </summary>
public enum ConfigurationChangedImpact
{
	None,
	RecreateClient,
	RecreateHandlers,
	RecreateConnection,
	Connection,
	Authentication,
	AuthenticationAndConnection,
	ResetCurrentConnection,
	ResetAllConnections,
	RestartApplication
}
