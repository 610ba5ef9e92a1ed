#nullable enable
using DidiSoft.Pgp;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.PlugIns;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Repositories;
using ElneNia.SoltaRo.Framework.Utilities.Helpers;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRO;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRO.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.ViewModelRW.DataCollection.Views;
using ElneNia.SoltaRo.Plugin.Common.Application.PlugIns;
using ElneNia.SoltaRo.Plugin.Common.Application.Reports;
using ElneNia.SoltaRo.Plugin.Common.PlugIn.DatabaseProvider.DatabaseServices;
using ElneNia.SoltaRo.Plugin.Common.PlugIn.DatabaseProvider.Events;
using ElneNia.SoltaRo.Plugin.Common.PlugIn.DatabaseProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Messages;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage.DBModel;
using ElneNia.SoltaRo.Plugin.Common.Services;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Security.Server;
using ElneNia.SoltaRo.Plugin.Common.Web.Server.REST;
using System.Security.Principal;
using ElneNia.SoltaRo.BusinessLayer.AppServices.CloudEvents;
using ElneNia.SoltaRo.BusinessLayer.Database.Workflows;
using ElneNia.SoltaRo.Framework.Data.Extensions;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.Repository.Pagination;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRO.Views;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection.Batching;
using ElneNia.SoltaRo.DataUpdateService;
using ElneNia.SoltaRo.BusinessLayer.ReportGenerator.Templates;
using static Microsoft.EntityFrameworkCore.Storage.RelationalTransaction;
using ElneNia.SoltaRo.Plugin.Common.LockManagement;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.Naming;
using ElneNia.SoltaRo.BusinessLayer.AIAgent;
using System.Collections.Concurrent;
namespace ElneNia.SoltaRo.BusinessLayer.Database
{
    /// <summary>
    /// Read-write database service for job databases. It mirrors DataCollectionDatabaseServiceRw in
    /// every respect except the kind passed to the base, JobTypeEnum.Job, and the interface it is
    /// registered under, IJobDatabaseServiceRw. Keeping the two classes identical apart from these
    /// keeps both kinds on the same base logic.
    /// </summary>
    public class JobDatabaseServiceRw : DatabaseServiceRw,
        IJobDatabaseServiceRw
    {
        /// <summary>
        /// The parameter list matches the data-collection service so both can be built the same
        /// way; only the two repository services are required, and the four optional dependencies
        /// default to null and pass straight through to the base. A new base dependency has to be
        /// added here and in the sibling service, or one kind will silently receive null for it.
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
