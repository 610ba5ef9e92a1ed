namespace ElneNia.SoltaRo.BusinessLayer.Database;

/// <summary>
/// The configuration database (cubes and app settings of the journals) as the web app injects it.
/// </summary>
public interface IConfigurationDatabaseService : IDatabaseService
{
}
