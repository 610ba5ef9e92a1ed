/*
 * Keeps the job execution history of the current workspace in repository storage, where each
 * execution owns up to three items under Segments/{workspaceId}/Execution: {id}.db, a {id}.json
 * summary and an optional {id}.preserve marker. GetHistory lists the .db items and fills in
 * missing .json summaries from the database service, and EnforceRetention builds on it to pick old
 * entries. DeleteAll and EnforceRetention skip preserved executions, while DeleteHistory removes
 * them along with their marker. Deletions announce themselves through the customer event service
 * under one event name, which the OnInvokeEvent handler turns back into OnHistoryChanged; status
 * completions for this workspace clear the Execution cache and raise OnHistoryChanged directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class JobHistoryRepositoryService : IJobHistoryRepositoryService, IDisposable
    {
        private readonly IWorkspaceLocator _workspaceLocator;
        private readonly IRepositoryStorageService _repositoryStorageService;
        private readonly IJobHistoryDatabaseRepositoryService _jobExecutionDatabaseProvider;
        private readonly ICustomerEventService _customerEventService;
        private readonly ISettingsRepositoryService _settingsRepositoryService;

        private readonly ILogger _logger;

        /// <summary>
        /// Raised with no arguments, either when the matching event name arrives from the customer
        /// event service or when an execution of this workspace completes; subscribers must re-read
        /// the history themselves.
        /// </summary>
        public event Action OnHistoryChanged;

        public JobHistoryRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IJobHistoryDatabaseRepositoryService jobExecutionDatabaseProvider, ICustomerEventService customerEventService, ISettingsRepositoryService settingsRepositoryService, ILogger<IJobHistoryRepositoryService> logger = null)
        {
            this._workspaceLocator = workspaceLocator;
            this._repositoryStorageService = repositoryStorageService;
            this._jobExecutionDatabaseProvider = jobExecutionDatabaseProvider;
            this._customerEventService = customerEventService;
            this._settingsRepositoryService = settingsRepositoryService;

            _logger = LogUtils.GetLoggerOrDefault<IJobHistoryRepositoryService>(logger);

            // Both handlers stay attached for the instance's lifetime; Dispose detaches them, and
            // until then the event service holds a reference to this instance through these
            // delegates.
            this._customerEventService.OnStatusComplete += OnCustomerEventServiceOnOnStatusComplete;
            this._customerEventService.OnInvokeEvent += this.OnCustomerEventServiceOnOnInvokeEvent;

            _logger.LogConstruction(this);
        }

        private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
        {
            // Matches the exact string that DeleteHistory, DeleteAll and EnforceRetention pass to
            // InvokeEvent; every other event name is ignored.
            if (eventName == "JobHistoryRepositoryService.OnHistoryChanged")
            {
                this.OnHistoryChanged?.Invoke();
            }

        }

        private void OnCustomerEventServiceOnOnStatusComplete(string workspaceId, string executionId, string name)
        {
            // Completions whose workspace id differs from the current one are ignored, leaving
            // this workspace's cache and listeners untouched.
            if (workspaceId != this._workspaceLocator.GetWorkspaceId())
                return;

            _logger.LogCall(this, ("executionId", executionId));

            // evict the cached write results 
            this._repositoryStorageService.ClearCache($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution");

            // Raised only after the cache clear above, so handlers that call GetHistory run after
            // the eviction.
            this.OnHistoryChanged?.Invoke();

        }


        /// <summary>
        /// Deletes a specific execution according to ID
        /// </summary>
        /// <param name="executionId"></param>
        public void DeleteHistory(string executionId)
        {
            _logger.LogCall(this, ("executionId", executionId));

            // The three deletes run in order inside one try; if one throws, the later ones are
            // skipped, the exception is discarded, and the change event below is still raised.
            try
            {
                // delete the file from the repository
                this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.json");
                this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.db");
                // Unlike DeleteAll and EnforceRetention, this also removes the preserve marker, so
                // a preserved execution is deleted here too.
                this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.preserve");
            }
            catch (Exception ex)
            {
            }

            // raise an event to notify that the history has changed
            this._customerEventService.InvokeEvent("JobHistoryRepositoryService.OnHistoryChanged");
        }



        /// <summary>
        /// Deletes all executions
        /// </summary>
        public void DeleteAll()
        {
            _logger.LogCall(this);

            // get all the executions

            foreach (var descriptorName in this._repositoryStorageService.GetItemNames($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution").Where(x => x.EndsWith(".db")).ToList())
            {
                try
                {
                    // Derives the execution id from the .db name, e.g. 'abc.db' gives 'abc'.
                    string executionId = descriptorName.Replace(".db", "");
                    // Preserved executions are skipped entirely; their .json and .db stay, so they
                    // keep appearing in GetHistory.
                    if (this._repositoryStorageService.ItemExists($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.preserve"))
                        continue;

                    // delete the file from the repository
                    this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.json");
                    // An exception for one execution is discarded and the loop moves on to the
                    // next .db name.
                    this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.db");
                }
                catch (Exception ex)
                {
                }
            }

            // raise an event to notify that the history has changed
            this._customerEventService.InvokeEvent("JobHistoryRepositoryService.OnHistoryChanged");

        }

        /// <summary>
        /// Preservation is shown only by the marker item existing; its content is not read.
        /// </summary>
        public bool GetPreserveHistoryFlag(string executionId)
        {
            _logger.LogCall(this, ("executionId", executionId));

            return this._repositoryStorageService.ItemExists($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.preserve");
        }


        public void SetPreserveHistoryFlag(string executionId, bool value)
        {
            _logger.LogCall(this, ("executionId", executionId));

            // True writes a marker holding the id, false deletes it; neither branch raises
            // OnHistoryChanged or a customer event.
            if (value)
            {
                this._repositoryStorageService.SetItem<HistoryPreserveDto>($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.preserve", new HistoryPreserveDto(executionId));
            }
            else
            {
                this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{executionId}.preserve");
            }
        }

        public void EnforceRetention()
        {
            _logger.LogCall(this);

            var settings = this._settingsRepositoryService.GetSettings();
            // A DaysToKeep of zero or less turns retention off, and nothing is deleted.
            if (settings.DaysToKeep <= 0) return;

            var days = Math.Max(settings.DaysToKeep, 1) * -1;

            // Counts from midnight today: with DaysToKeep 30, days is -30 and the cutoff is
            // midnight thirty days back; entries with Created strictly earlier qualify.
            var olderThanDate = DateTime.Today.AddDays(days);

            // Uses the unfiltered history, so entries of every invocation method are candidates,
            // and GetHistory may write missing .json summaries along the way.
            var toDelete = this.GetHistory().Where(x => x.Created < olderThanDate).ToList();

            foreach (var entry in toDelete)
            {
                try
                {
                    // Preserved executions older than the cutoff are kept.
                    if (this._repositoryStorageService.ItemExists($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{entry.ExecutionId}.preserve"))
                        continue;

                    this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{entry.ExecutionId}.json");
                    this._repositoryStorageService.DeleteItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{entry.ExecutionId}.db");
                }
                catch
                {
                }
            }

            // The event fires whenever any candidate was found, including candidates skipped as
            // preserved or whose deletes threw.
            if (toDelete.Any())
                this._customerEventService.InvokeEvent("JobHistoryRepositoryService.OnHistoryChanged");
        }


        /// <summary>
        /// Retrieves the list of execution history
        /// </summary>
        /// <returns>The execution history</returns>
        public List<SaveJobInfoEntry> GetHistory(InvocationMethodEnum invocationMethod = InvocationMethodEnum.None)
        {
            _logger.LogCall(this, ("invocationMethod", invocationMethod.ToString()));


            var collection = new List<SaveJobInfoEntry>();

            // Only .db names count as executions; each one's .json summary is looked up under the
            // same root name.
            foreach (var item in this._repositoryStorageService.GetItemNames($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution").ToList())
            {
                if (!item.EndsWith(".db"))
                    // only return history for the db files because that's where the job log is
                    continue;

                var rootName = item.Replace(".db", "");
                var jsonName = $"{rootName}.json";

                // This read sits outside the try below, so an exception from it ends the whole
                // call rather than skipping one entry.
                var item1 = _repositoryStorageService.GetItem<SaveJobInfoEntry>($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{jsonName}");

                try
                {
                    if (item1 == null)
                    {
                        // With no .json summary, the summary is rebuilt from the execution's
                        // database by its root name; a null result leaves the execution out of the
                        // list.
                        item1 = this._jobExecutionDatabaseProvider.GetJobInfoFromDatabase(rootName);

                        if (item1 == null)
                            continue;

                        // store a copy back to the storage so that we don't have to
                        // read the .db file ever time we get the history
                        this._repositoryStorageService.SetItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/Execution/{jsonName}", item1);
                    }

                    // An exception while rebuilding or storing the summary leaves this entry out
                    // and the loop continues.
                    collection.Add(item1);
                }
                catch (Exception ex)
                {
                }
            }

            // With the default None all entries are kept; any other value keeps only entries whose
            // InvocationMethod equals it.
            if (invocationMethod != InvocationMethodEnum.None)
            {
                collection.RemoveAll((x) => x.InvocationMethod != invocationMethod);
            }

            // Newest first by StartTime; entries without a StartTime count as DateTime.MinValue
            // and sort last.
            collection = collection.OrderByDescending(x => x.StartTime.GetValueOrDefault(DateTime.MinValue)).ToList();

            return collection;
        }
        /// <summary>
        /// Detaches the two handlers attached in the constructor; afterwards the instance no longer
        /// reacts to customer events or completions.
        /// </summary>
        public void Dispose()
        {
            _logger.LogDisposal(this);

            this._customerEventService.OnStatusComplete -= OnCustomerEventServiceOnOnStatusComplete;
            this._customerEventService.OnInvokeEvent -= this.OnCustomerEventServiceOnOnInvokeEvent;
        }
    }

    /// <summary>
    /// Content written into a .preserve marker; the repository only checks whether the marker
    /// exists and never reads this id back.
    /// </summary>
    public class HistoryPreserveDto
    {
        public string ExecutionId { get; set; }

        public HistoryPreserveDto() { }

        public HistoryPreserveDto(string executionId)
        {
            this.ExecutionId = executionId;
        }

    }
}
