/*
 * Provides the read-write database service for jobs by reusing DatabaseServiceRw and fixing its
 * job type to Job, matching the data-collection variant except for that value and the interface it
 * is resolved through.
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
    public class JobDatabaseServiceRw : DatabaseServiceRw,
        IJobDatabaseServiceRw
    {
        /// <summary>
        /// Dependencies are forwarded in the order the base constructor takes them; the last four
        /// are optional and pass through as null when not supplied, and the logger is typed by
        /// IJobDatabaseServiceRw, so its log category names the interface.
        /// </summary>
        public JobDatabaseServiceRw(IDatabaseRepositoryServiceRw databaseRepositoryService,
            ISourceReportRepositoryService sourceReportRepositoryService,
            IWorkspaceServiceScopeProvider workspaceServiceScopeProvider = null,
            IMessageTemplateRepositoryService messageTemplateRepositoryService = null,
            IVariableService variableService = null,
            ILogger<IJobDatabaseServiceRw> logger = null) :
            base(JobTypeEnum.Job,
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
