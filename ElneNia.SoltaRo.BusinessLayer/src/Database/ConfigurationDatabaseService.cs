/*
 * Adds no behavior of its own: the constructor passes the repository service and an optional
 * logger, null when omitted, straight to the DatabaseService base.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.Database;

public class ConfigurationDatabaseService : DatabaseService, IConfigurationDatabaseService
{
    public ConfigurationDatabaseService(
        IDatabaseRepositoryService databaseRepositoryService,
        ILogger<IConfigurationDatabaseService> logger = null
    ) : base(databaseRepositoryService, logger)
    {
    }
}
