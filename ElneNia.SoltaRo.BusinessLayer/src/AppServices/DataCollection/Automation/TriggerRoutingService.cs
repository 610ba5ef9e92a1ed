/*
 * Routes queued trigger events to the automation tasks of running data collection projects. Any
 * thread can call Trigger, and the timer callback DoWorkDelegate uses it to enqueue a schedule
 * tick; one long-running caller of RunQueue drains the queue in order. For each event, RunQueue
 * reloads the running projects of every workspace and checks each task's triggers against the
 * event. It hands matches to RunTask, which records an activity entry and starts the action on the
 * thread pool. Processing is gated by a license check cached in _hasContribution and cleared when
 * the license changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.Database;
using System.Threading;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Web.Common.UI.License;
using Cronos;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation
{
    public class TriggerRoutingService : ITriggerRoutingService
    {
        readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        readonly IServerLicenseProvider _serverLicenseProvider;
        readonly ILogger<ITriggerRoutingService> _logger;
        readonly ITimerTaskService _timerTaskService;
        /// <summary>
        /// Cached license result: once AllowAccess is seen it stays true without calling GetLicense
        /// again, until OnLicenseUpdated resets it so the next dequeued item re-reads the license.
        /// </summary>
        bool _hasContribution;

        /// <summary>
        /// FIFO queue shared by producers calling Trigger and the single consumer in RunQueue;
        /// items added before RunQueue starts simply wait in it.
        /// </summary>
        BlockingCollection<ITriggerStateInfo> _triggerQueue = new BlockingCollection<ITriggerStateInfo>(new ConcurrentQueue<ITriggerStateInfo>());
        public TriggerRoutingService(IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, IServerLicenseProvider serverLicenseProvider, ITimerTaskService timerTaskService, ILogger<ITriggerRoutingService> logger = null)
        {
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _timerTaskService = timerTaskService;
            _serverLicenseProvider = serverLicenseProvider;
            _serverLicenseProvider.OnLicenseUpdated += serverLicenseProvider_OnLicenseUpdated;
            _logger = logger.GetLoggerOrDefault();
            // Each time the timer task service invokes DoWorkDelegate a schedule tick is queued,
            // which is the only point where schedule triggers get evaluated.
            _timerTaskService.RegisterService(nameof(TriggerRoutingService), "PollingInterval", "Check for schedule trigger", 60, DoWorkDelegate);
            logger = logger.GetLoggerOrDefault();
            logger.LogConstruction(this);
        }

        private void serverLicenseProvider_OnLicenseUpdated()
        {
            _hasContribution = false;
        }
        Task DoWorkDelegate()
        {
            Trigger(new ScheduleTriggerStateInfo());
            return Task.CompletedTask;
        }

        public void Trigger(ITriggerStateInfo stateInfo)
        {
            _logger.LogDebug("Queueing Trigger " + stateInfo.TriggerTypeId);
            _logger.LogTrace(JsonConvert.SerializeObject(stateInfo));
            _triggerQueue.Add(stateInfo);
        }
        public async Task RunQueue(CancellationToken cancellationToken)
        {
            // Blocks until an item arrives; cancelling the token ends the loop by throwing
            // OperationCanceledException out of RunQueue.
            foreach (var stateInfo in _triggerQueue.GetConsumingEnumerable(cancellationToken))
            {
                // The short-circuit keeps GetLicense off the path once access was granted. When
                // access is denied the item has already left the queue, so it is dropped, not
                // retried.
                _hasContribution = _hasContribution || _serverLicenseProvider.GetLicense().AllowAccess;
                if (_hasContribution)
                {
                    _logger.LogDebug("Processing Trigger " + stateInfo.TriggerTypeId);
                    _logger.LogTrace(JsonConvert.SerializeObject(stateInfo));
                    try
                    {
                        // Projects are reloaded for every item, so status changes and edited tasks
                        // apply from the next event on.
                        var projects = GetRunningProjects();
                        foreach (var project in projects)
                        {
                            // An ad hoc event names one task and one project: that task runs
                            // directly in the matching project, bypassing CheckTriggers, the
                            // ActionModel check and the approval filter.
                            if (stateInfo is AdhocAutomationTriggerStateInfo adhocTaskTriggerStateInfo)
                            {
                                var contextInfo = new AdhocAutomationTriggerContextInfo(adhocTaskTriggerStateInfo);
                                if (adhocTaskTriggerStateInfo.ProjectId == project.Project.Id)
                                {
                                    RunTask(adhocTaskTriggerStateInfo.AutomationTask, contextInfo, project.ServiceProvider, cancellationToken);
                                }
                            }
                            else
                            {
                                foreach (var projectAutomationTask in project.DataCollectionProject.AutomationTasks)
                                {
                                    if (projectAutomationTask.ActionModel is not null)
                                    {
                                        // The three approver tasks run only when the project
                                        // requires approvals; every other task is considered
                                        // regardless of that option.
                                        if (project.DataCollectionProject.Options.RequireApprovals || (projectAutomationTask.Name != "approver_invitation" && projectAutomationTask.Name != "approver_reminder" && projectAutomationTask.Name != "approver_workflow"))
                                        {
                                            var contextInfo = projectAutomationTask.CheckTriggers(project.Project.Id, stateInfo, project.TriggerStorageService, _logger);
                                            // A non-null context means this event fires the task;
                                            // null means no trigger of the task matched.
                                            if (contextInfo is not null)
                                            {
                                                RunTask(projectAutomationTask, contextInfo, project.ServiceProvider, cancellationToken);
                                            }
                                        }
                                    }        
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure stops the remaining projects and tasks for this item, but the
                        // outer loop carries on with the next queued item.
                        _logger.LogError(e, "Error processing TriggerRoutingService.RunQueue");
                    }
                }
            }
        }

        /// <summary>
        /// Records the invocation in the project's activity log synchronously, then starts the
        /// action without awaiting it, so RunQueue moves on while actions run concurrently.
        /// </summary>
        private void RunTask(AutomationTaskModel projectAutomationTask, ITriggerContextInfo triggerContextInfo, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            var dataCollectionService = serviceProvider.GetRequiredService<IDataCollectionService>();
            var message = $"Task '{projectAutomationTask.Name}' invoked by a '{triggerContextInfo.TriggerTypeId}' trigger.";
            var activityModel = new DataCollectionActivityModel("Trigger", message);
            // A contact id takes precedence over a user account id; with neither, as for schedule
            // and webhook events, the activity carries no invoker name.
            if (!string.IsNullOrEmpty(triggerContextInfo.InvokeContactId))
            {
                activityModel.ContributionContactId = triggerContextInfo.InvokeContactId;
                activityModel.ContactName = dataCollectionService.GetContributionUserName(triggerContextInfo.InvokeContactId);
            }
            else if (!string.IsNullOrEmpty(triggerContextInfo.InvokeUserAccountId))
            {
                activityModel.UserAccountId = triggerContextInfo.InvokeUserAccountId;
                activityModel.ContactName = dataCollectionService.GetAccountUserName(triggerContextInfo.InvokeUserAccountId);
            }
            activityModel.AddObject("Trigger Info", triggerContextInfo.ToActivityServiceModel());
            dataCollectionService.RecordTask(triggerContextInfo.ProjectId, activityModel);
            // The token only prevents the start if it is already cancelled; the running action
            // receives no token.
            _ = Task.Run(async () =>
            {
                await RunTrigger(projectAutomationTask, triggerContextInfo,  serviceProvider);
            }, cancellationToken);
        }


        /// <summary>
        /// Gathers every project with status Running across all workspaces, each paired with its
        /// own workspace's services so tasks run in the right scope.
        /// </summary>
        public List<RunningProjectModel> GetRunningProjects()
        {
            var projects = new List<RunningProjectModel>();
            foreach (var serviceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                var triggerStorageService = serviceProvider.GetRequiredService<ITriggerStorageService>();
                var dataCollectionProjectRepositoryService = serviceProvider.GetRequiredService<Storage.IDataCollectionRepositoryService>();
                var dataCollectionDatabaseService = serviceProvider.GetRequiredService<IDataCollectionDatabaseServiceRw>();
                var runningProjects = dataCollectionProjectRepositoryService.GetProjects().Where(x => x.ProjectStatus == ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types.ProjectStatusTypeEnum.Running).ToList();
				projects.AddRange(runningProjects.Select(x => new RunningProjectModel
                {
                    Project = x,
                    DataCollectionProject = dataCollectionDatabaseService.GetJob(x.Id) as DataCollectionProjectModelRw,
                    TriggerStorageService = triggerStorageService,
                    ServiceProvider = serviceProvider
                }));
            }
            // GetJob results that are null or not a DataCollectionProjectModelRw become null
            // through the as cast and are dropped here.
            return projects.Where(x => x.DataCollectionProject is not null).ToList();
        }
        /// <summary>
        /// Runs on the thread pool from RunTask; catching everything keeps a failed action from
        /// going unobserved and logs the context that caused it.
        /// </summary>
        private async Task RunTrigger(AutomationTaskModel projectAutomationTask, ITriggerContextInfo triggerContextInfo, IServiceProvider serviceProvider)
        {
            try
            {
                _logger.LogInformation("Running Automation '" + projectAutomationTask.Name + "'");
                _logger.LogTrace("Context Info");
                _logger.LogTrace(JsonConvert.SerializeObject(triggerContextInfo));
                await projectAutomationTask.ActionModel!.ExecuteAction(triggerContextInfo, serviceProvider, _logger);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error running automation task '" + projectAutomationTask.Name + "'");
                _logger.LogError(JsonConvert.SerializeObject(triggerContextInfo));
            }
        }
    }
}
