/*
 * Tracks every registered user session for data-collection projects and checks them for edit
 * conflicts once per second. The timer callback copies the session list under the lock, gathers
 * each session's JobEditItems, groups them by job id and calls SetConflictWarning on every item.
 * CloseAllOpenJobs and the register methods share the same lock. The timer and CloseAllOpenJobs
 * work on a copy, so the lock is not held while sessions run.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    public class OnPremGlobalEditDataCollectionService : IGlobalEditDataCollectionService, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// First fires one second after construction and then every second, on a thread-pool
        /// thread.
        /// </summary>
        private readonly System.Threading.Timer _conflictDetectionTimer;
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock; readers copy it under the lock and work on the copy.
        /// </summary>
        private readonly List<IUserEditContributionProjectService> _userSessions = new List<IUserEditContributionProjectService>();

        public OnPremGlobalEditDataCollectionService(
          ILogger<IGlobalEditDataCollectionService> logger = null)
        {
            _logger = Utils.Static.LogUtils.GetLoggerOrDefault<IGlobalEditDataCollectionService>(logger);

            this._conflictDetectionTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.ConflictDetectionCheck), null, System.TimeSpan.FromMilliseconds(1000.0), System.TimeSpan.FromMilliseconds(1000.0));

            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Example: three items open for the same id with two dirty give a count of 2, so both
        /// dirty items get a warning and the clean one does not; with only one dirty item all three
        /// are cleared.
        /// </summary>
        private void ConflictDetectionCheck(object state)
        {
            List<IUserEditContributionProjectService> list;
            lock (this._lock)
                list = this._userSessions.ToList<IUserEditContributionProjectService>();
            
            List<List<JobEditItem>> jobEditItemGroups = list
              .SelectMany<IUserEditContributionProjectService, JobEditItem>(x => x.JobEditItems)
              .GroupBy<JobEditItem, string>(x => x.Id)
              .Select<IGrouping<string, JobEditItem>, List<JobEditItem>>(x => x.ToList<JobEditItem>())
              .ToList<List<JobEditItem>>();

            foreach (List<JobEditItem> jobEditItemList in jobEditItemGroups)
            {
                int dirtyCount = jobEditItemList.Count<JobEditItem>(x => x.IsDirty);
                foreach (JobEditItem jobEditItem in jobEditItemList)
                    jobEditItem.SetConflictWarning(dirtyCount > 1 && jobEditItem.IsDirty);
            }
        }

        /// <summary>
        /// Sessions are closed one after another, each awaited before the next; the copy lets
        /// sessions unregister during the loop without changing the list being iterated.
        /// </summary>
        public async System.Threading.Tasks.Task CloseAllOpenJobs()
        {
            List<IUserEditContributionProjectService> list;
            lock (this._lock)
                list = this._userSessions.ToList<IUserEditContributionProjectService>();
            
            foreach (IUserEditContributionProjectService userEditJobService in list)
                await userEditJobService.CloseAll(true);
        }

        /// <summary>
        /// Duplicates are not checked, so a session registered twice needs two unregister calls.
        /// </summary>
        public void RegisterUserSession(UserEditContributionProjectService userEditJobService)
        {
            lock (this._lock)
                this._userSessions.Add(userEditJobService);
        }

        public void UnregisterUserSession(UserEditContributionProjectService userEditJobService)
        {
            lock (this._lock)
                this._userSessions.Remove(userEditJobService);
        }

        /// <summary>
        /// Only the timer is stopped; registered sessions remain in the list.
        /// </summary>
        public void Dispose()
        {
            this._conflictDetectionTimer?.SafeDispose();
        }
    }
}
