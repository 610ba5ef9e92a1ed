/*
 * Tracks registered job-editing sessions and flags conflicting edits across them once per second.
 * A timer callback snapshots the session list under the lock, pulls the JobEditItems from every
 * session, groups them by job id and sets the conflict warning on each item. Registration,
 * unregistration and CloseAllOpenJobs use the same lock, and the timer and CloseAllOpenJobs
 * iterate a copy taken under it.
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
    public class OnPremGlobalEditJobService : IGlobalEditJobService, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Due one second after construction, then repeating every second; callbacks run on
        /// thread-pool threads.
        /// </summary>
        private readonly System.Threading.Timer _conflictDetectionTimer;
        private readonly object _lock = new object();
        /// <summary>
        /// Only accessed under _lock.
        /// </summary>
        private readonly List<IUserEditJobService> _userSessions = new List<IUserEditJobService>();

        public OnPremGlobalEditJobService(
          ILogger<IGlobalEditJobService> logger = null)
        {
            _logger = Utils.Static.LogUtils.GetLoggerOrDefault<IGlobalEditJobService>(logger);

            this._conflictDetectionTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.ConflictDetectionCheck), null, System.TimeSpan.FromMilliseconds(1000.0), System.TimeSpan.FromMilliseconds(1000.0));

            _logger.LogConstruction(this);
        }

        /// <summary>
        /// An item is warned only when it is dirty and at least one other item with the same id is
        /// dirty too. For example, two tabs with the same job, both edited, give a count of 2 and
        /// both warn, while a single edited tab gives a count of 1 and no warning.
        /// </summary>
        private void ConflictDetectionCheck(object state)
        {
            List<IUserEditJobService> list;
            lock (this._lock)
                list = this._userSessions.ToList<IUserEditJobService>();
            
            List<List<JobEditItem>> jobEditItemGroups = list
              .SelectMany<IUserEditJobService, JobEditItem>(x => x.JobEditItems)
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
        /// Each session's CloseAll(true) is awaited in turn, over a copy taken under the lock.
        /// </summary>
        public async System.Threading.Tasks.Task CloseAllOpenJobs()
        {
            List<IUserEditJobService> list;
            lock (this._lock)
                list = this._userSessions.ToList<IUserEditJobService>();
            
            foreach (IUserEditJobService userEditJobService in list)
                await userEditJobService.CloseAll(true);
        }

        /// <summary>
        /// List.Add keeps duplicates, so each registration needs its own unregister.
        /// </summary>
        public void RegisterUserSession(UserEditJobService userEditJobService)
        {
            lock (this._lock)
                this._userSessions.Add(userEditJobService);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing when the session is
        /// absent.
        /// </summary>
        public void UnregisterUserSession(UserEditJobService userEditJobService)
        {
            lock (this._lock)
                this._userSessions.Remove(userEditJobService);
        }

        /// <summary>
        /// Stops the timer only; sessions are left registered.
        /// </summary>
        public void Dispose()
        {
            this._conflictDetectionTimer?.SafeDispose();
        }
    }
}
