/*
 * Provides the read-write database service for data-collection work by reusing DatabaseServiceRw
 * unchanged and fixing its job type to DataCollection. All behaviour lives in the base class; this
 * type only supplies that job type and forwards its injected dependencies, so it can be resolved
 * through IDataCollectionDatabaseServiceRw.
 */
#nullable enable
using DidiSoft.Pgp;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using System.Security.Principal;
using ElneNia.SoltaRo.Plugin.Common.Application;
using static Microsoft.EntityFrameworkCore.Storage.RelationalTransaction;
using System.Collections.Concurrent;
namespace ElneNia.SoltaRo.BusinessLayer.Database
{
    public class DataCollectionDatabaseServiceRw : DatabaseServiceRw,
        IDataCollectionDatabaseServiceRw
    {
        /// <summary>
        /// Both repository services are required, while the scope provider, template repository,
        /// variable service and logger default to null and reach the base exactly as received; the
        /// logger's category comes from the interface type, not this class.
        /// </summary>
        public DataCollectionDatabaseServiceRw(IDatabaseRepositoryServiceRw databaseRepositoryService,
            ISourceReportRepositoryService sourceReportRepositoryService,
            IWorkspaceServiceScopeProvider workspaceServiceScopeProvider = null,
            IMessageTemplateRepositoryService messageTemplateRepositoryService = null,
            IVariableService variableService = null,
            ILogger<IDataCollectionDatabaseServiceRw> logger = null) :
          base(JobTypeEnum.DataCollection,
              databaseRepositoryService,
              sourceReportRepositoryService,
              workspaceServiceScopeProvider,
              messageTemplateRepositoryService,
              variableService,
              logger)
        {
        }     
    }
}
