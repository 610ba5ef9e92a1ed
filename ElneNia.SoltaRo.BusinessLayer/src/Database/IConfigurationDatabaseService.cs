namespace ElneNia.SoltaRo.BusinessLayer.Database;

/// <summary>
/// The cube and app-settings store of the journals configuration.
/// </summary>
public interface IConfigurationDatabaseService : IDatabaseService
{
}
