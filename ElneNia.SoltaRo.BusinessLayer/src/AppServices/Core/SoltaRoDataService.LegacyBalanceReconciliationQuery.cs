/*
 * Reads intercompany balance reconciliation rows for one report header, optionally narrowed to a
 * single prepare run and a single balance-company legal entity. The SQL text and its parameter
 * dictionary are built side by side: each optional clause is added to the statement and its value
 * to the dictionary under the same condition. The pair then goes to GetListOfQueryResults through
 * Retry.Do. Exceptions are not thrown to the caller; they are appended to the shared `ex` string
 * field, and the caller gets back an empty list.
 */
using Aspose.Cells;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Cronos;
using DidiSoft.Pgp;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.BusinessLayer.API.Controllers.Configurations.IFRS17.Models;
using ElneNia.SoltaRo.BusinessLayer.API.Models.Configurations.Import;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Extensions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces.Utilities;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata.Utilities;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.TM1APIClient;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.TM1APIClient.Clients;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Utilities;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Migrations.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.Database.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.CanAct;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.IFRS17;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Templates;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.TestManager;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Transforms;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Dataset;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Logs;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Logs.TM1Audit;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.States;
using ElneNia.SoltaRo.BusinessLayer.Database.Services.Recon;
using ElneNia.SoltaRo.BusinessLayer.Database.Services.Developers;
using ElneNia.SoltaRo.BusinessLayer.Software.Connectors;
using ElneNia.SoltaRo.BusinessLayer.Software.Connectors.DeploymentSources.AzureDevOps;
using ElneNia.SoltaRo.Framework.Data.Interco;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using Telerik.Documents.Flow.Model.Styles;
using ElneNia.SoltaRo.BusinessLayer.Database.Services.AuthorizationServices;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.DbContext;
using ElneNia.Toolkit.Services.RedisServer;
using ElneNia.Toolkit.Services.RedisServer.Utils;
using ElneNia.SoltaRo.Framework.Data.Assets;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.Analytics;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Layout;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Validation.CubeBrowser;
using ElneNia.SoltaRo.BusinessLayer.Database.Migrations.Logs.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.Database.Migrations.Structures.RDBMS;
using ElneNia.SoltaRo.Framework.Core.DbContext;
using ElneNia.SoltaRo.BusinessLayer.Core.Services.AppServices.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Reports;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Workspaces.GoldenWave;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Utilities.Workspace;
using ElneNia.SoltaRo.BusinessLayer.Database.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database.Models;
using ElneNia.SoltaRo.BusinessLayer.Plugins.Migrations.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.Cubes;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.Datasets;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.General;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.Security;
using ElneNia.SoltaRo.BusinessLayer.Models.Services.Mappings;
using ElneNia.SoltaRo.BusinessLayer.Models.Services.Options;
using ElneNia.SoltaRo.BusinessLayer.Models.Services.Sets;
using ElneNia.SoltaRo.BusinessLayer.Models.Services.Templates;
using ElneNia.SoltaRo.BusinessLayer.Software.Connectors.WorkspaceTrackers.GitHub;
using ElneNia.SoltaRo.BusinessLayer.Software.Connectors.WorkspaceTrackers.AzureDevOps;
using ElneNia.SoltaRo.BusinessLayer.Software.Connectors.WorkspaceTrackers;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Githubs.ProductionAPI;
using ElneNia.SoltaRo.BusinessLayer.Collaboration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.Database.Services.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Mappers;
using ElneNia.SoltaRo.BusinessLayer.Models.Configurations.Transforms;
using ElneNia.SoltaRo.BusinessLayer.Models.Logs;
using Workspace = ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Workspace;
using ElneNia.SoltaRo.Framework.Data.Banner;
using ElneNia.SoltaRo.Framework.Data.GlobalObjects;
using ElneNia.TM1.REST.Server;
using Aspose.Slides;
using Aspose.Slides.Animation;
using static Azure.Core.HttpHeader;
using ElneNia.SoltaRo.BusinessLayer.Models.Datasets;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.WorkerServices;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Reports;
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Returns one DTO per joined reconciliation row. A null runConfig fails when runId is
        /// first read inside the try, so it also ends in an empty list and a message in `ex` rather
        /// than an exception.
        /// </summary>
        private async Task<List<IntercoBalanceReconciliationDto>> ReadInterCoBalanceReconciliationAsync(BalceciRunConfiguration runConfig)
        {
            // Starts empty and is replaced only when the query completes, so every failure path
            // returns an empty list rather than null.
            var result = new List<IntercoBalanceReconciliationDto>();
            try
            {
                // The report header filter always applies. Because this is an inner join on
                // ForeignKeySubledgerID, reconciliation rows with no matching ForeignKeySubledger
                // row are left out of the result.
                String statement = "SELECT * FROM IntercompanyBalanceReconciliation as ibr JOIN ForeignKeySubledger as fks ON ibr.ForeignKeySubledgerID = fks.ID WHERE ibr.ReportHeaderID = @reportHeaderID";

                // Add PrepareRunID filter if runId is provided
                if (runConfig.runId.HasValue)
                {
                    // The leading space matters because the clause is concatenated straight onto
                    // the previous text. For example, with runId 5 and no legal entity, the
                    // statement ends "WHERE ibr.ReportHeaderID = @reportHeaderID AND
                    // ibr.PrepareRunID = @prepareRunId".
                    statement += " AND ibr.PrepareRunID = @prepareRunId";
                }

                // Add BalanceCoLegalEntity filter if balanceCoLegalEntityId is provided
                if (runConfig.balanceCoLegalEntityId.HasValue)
                {
                    // This clause is appended after the run filter when both are present. AND-ing
                    // them means supplying both options returns only rows that match the header,
                    // the run and the entity together.
                    statement += " AND ibr.BalanceCoLegalEntityID = @balanceCoLegalEntityId";
                }

                // The finished SQL text is carried to the query helper in a dataset query
                // configuration, which is fully qualified here.
                var dsConfig = new Database.Model.Configuration.Datasets.DatasetQueryConfiguration()
                {
                    StatementText = statement
                };
                // The parameter keys include the "@" prefix and must match the placeholders in the
                // statement text exactly. The report header parameter is bound on every call
                // because its clause is always present.
                var queryConfig = new CubeQueryObject()
                {
                    parameters = new Dictionary<string, object?>()
                    {
                        {"@reportHeaderID", runConfig.reportHeaderID }
                    }
                };

                // Add parameters if provided
                if (runConfig.runId.HasValue)
                {
                    // This must stay under the same condition as the clause added above. If the
                    // clause were added without its parameter, the query would contain an unbound
                    // placeholder and fail. `.Value` binds the underlying value, not the nullable
                    // wrapper.
                    queryConfig.parameters.Add("@prepareRunId", runConfig.runId.Value);
                }

                if (runConfig.balanceCoLegalEntityId.HasValue)
                {
                    queryConfig.parameters.Add("@balanceCoLegalEntityId", runConfig.balanceCoLegalEntityId.Value);
                }

                // The synchronous GetListOfQueryResults call is wrapped in a task for Retry.Do,
                // and that whole chain runs on the thread pool and is awaited. The null second
                // argument and the named cubeQueryObject argument pass the parameters alongside
                // the statement.
                result = await Task.Run(() => Retry.Do(() => Task.Run(() => GetListOfQueryResults<IntercoBalanceReconciliationDto>(dsConfig, null, cubeQueryObject: queryConfig))));
            }
            catch (Exception ex)
            {
                // `this.` separates the instance field from the catch variable of the same name.
                // Messages accumulate with a blank line between them and are not cleared here, so
                // earlier failures stay in the field.
                this.ex += ex.ToString() + "\r\n\r\n";
            }
            // The caller cannot tell an empty result from a failed read without checking `ex`.
            return result;
        }
    }
}
