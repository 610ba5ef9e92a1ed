/*
 * Declares a disposable connection to the Pigment service. Account info is returned synchronously.
 * The workspace, and for a given application id its lists, metrics, tables, views, scenarios and
 * scenario settings, are fetched asynchronously.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST
{
    /// <summary>
    /// As an IDisposable, the connection should be disposed by whoever creates it.
    /// </summary>
    public interface IPigmentConnection : IConnection, IDisposable
    {
        PigmentAccountInfo GetAccountInfo();
        /// <summary>
        /// Passing no workspaceId sends null.
        /// </summary>
        Task<PigmentWorkspace> GetWorkspace(string workspaceId = null);
        Task<List<PigmentApplicationList>> GetApplicationLists(string applicationId);
        Task<List<PigmentApplicationMetric>> GetApplicationMetrics(string applicationId);
        Task<List<PigmentApplicationTable>> GetApplicationTables(string applicationId);
        Task<List<PigmentApplicationView>> GetApplicationViews(string applicationId);
        Task<List<PigmentApplicationScenario>> GetApplicationScenarios(string applicationId);
        Task<PigmentApplicationScenarioSettings> GetApplicationScenarioSettings(string applicationId);
    }
}
