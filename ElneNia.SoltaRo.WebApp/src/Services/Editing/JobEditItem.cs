/*
 * Holds one open editing session for a stored job or data-collection project and keeps its status
 * flags current. It detects local edits by serializing the job's save model, with Id and Name
 * cleared, and comparing that string with a baseline taken at load, save or reset. It detects
 * changes in storage by comparing the cached storage etag, refreshed when the repository reports
 * an update, with the job's own etag. RefreshPreview builds runtime jobs from the current model
 * and records a snapshot, so later edits mark the preview stale. Flag changes are announced
 * through the events, and Dispose unsubscribes from the repository and disposes the preview jobs.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using ElneNia.Utils.Static.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    public class JobEditItem : IDisposable
    {
        /// <summary>
        /// Serialized model captured when the preview was last built; null or empty means no
        /// preview yet, which CheckIsDirty treats as in sync.
        /// </summary>
        private string _previewJson;
        /// <summary>
        /// Latest serialization computed by CheckIsDirty.
        /// </summary>
        private string _currentSaveModel;
        /// <summary>
        /// Cached storage etag; when null or empty, the next CheckIsDirty fetches it again, which
        /// is why ResetJobToInitialState clears it.
        /// </summary>
        private string _jobEtagInStorage;

        protected BusinessLayer.Execution.Generation.IRuntimeJobCreatorFactory RuntimeJobCreatorFactory { get; set; }
        public BusinessLayer.Database.IDatabaseServiceRW DatabaseServiceRw { get; set; }
        protected BusinessLayer.AppServices.Storage.Repositories.Interfaces.IDatabaseRepositoryServiceRw DatabaseRepositoryService { get; set; }
        public ILogger Logger { get; set; }
        /// <summary>
        /// Baseline serialization that the job-dirty check compares against; replaced after each
        /// save or reset.
        /// </summary>
        public string InitialModel { get; set; }
        public BusinessLayer.Database.Model.Job.IProjectModelRw Job { get; set; }

        /// <summary>
        /// Index of the last job passed to SelectPreviewJob, or -1 when that job was not in
        /// PreviewJobs; RefreshPreview does not change it.
        /// </summary>
        public int ActivePreviewJob { get; private set; }

        public List<TestPreviewJob> PreviewJobs { get; private set; } = new List<TestPreviewJob>();
        public TestPreviewJob SelectedPreviewJob { get; private set; }

        public string UniqueId { get; set; }
        public string PillCacheKey { get; set; }
        public string Id => Job.Id;
        public string Name => Job.Name;

        public bool IsDirty { get; private set; }
        public bool IsSaveConflictWarning { get; set; }
        public bool IsOutOfDate { get; set; }
        public bool IsPreviewOutOfDate { get; set; }
        public int ActiveTabIndex { get; set; }

        public Plugin.Common.Application.Database.SaveModelRW.Types.JobTypeEnum JobType { get; }

        public event Action OnPropertiesUpdated;
        public event Action OnPreviewUpdated;
        public event Action OnSelectedJobPreviewJobChanged;
        public event Action OnPreviewProgressUpdated;

        public JobEditItem(
                JobTypeEnum jobType,
                string id,
                BusinessLayer.Execution.Generation.IRuntimeJobCreatorFactory runtimeJobCreatorFactory,
                BusinessLayer.Database.IDatabaseServiceRW databaseServiceRw,
                BusinessLayer.AppServices.Storage.Repositories.Interfaces.IDatabaseRepositoryServiceRw databaseRepositoryService,
                ILogger logger)
        {
            Logger = logger;
            RuntimeJobCreatorFactory = runtimeJobCreatorFactory;
            DatabaseServiceRw = databaseServiceRw;
            DatabaseRepositoryService = databaseRepositoryService;
            DatabaseRepositoryService.OnJobUpdated += OnJobUpdated;
            JobType = jobType;
            // Appending the current tick count gives items opened for the same job different
            // values, e.g. id "job7" with ticks "123" gives "job7123", unless two are created in
            // the same tick.
            UniqueId = id + DateTime.Now.Ticks.ToString();
            PillCacheKey = DateTime.Now.Ticks.ToString();

            // Job must be loaded before the next two lines, which both serialize it.
            Job = DatabaseServiceRw.GetJob(id);
            InitialModel = GetSerializedModelForCompare();
            CheckIsDirty();

            Logger.LogConstruction(this, new()
            {
                { "id", id },
                { "name", Job.Name },
                { "jobType", jobType.ToString() }
            });
        }

        /// <summary>
        /// Replaces the key with the current tick count, so it changes unless called again within
        /// the same tick.
        /// </summary>
        public void ResetPillCacheKey()
        {
            PillCacheKey = DateTime.Now.Ticks.ToString();
        }

        /// <summary>
        /// Called by the repository for every updated job; only a matching id refreshes the cached
        /// etag, after which CheckIsDirty sets IsOutOfDate when that etag no longer equals
        /// Job.Etag.
        /// </summary>
        protected void OnJobUpdated(string id)
        {
            if (id == Id)
            {
                //you don't know if the changes in storage are
                //from you or from another user/tab changing the etag
                _jobEtagInStorage = DatabaseServiceRw.GetJobEtag(Job.Id);
                CheckIsDirty();
            }
        }

        /// <summary>
        /// Saves, then reloads from storage so the baseline and cached etag are rebuilt from the
        /// stored job.
        /// </summary>
        public void Save()
        {
            Logger.LogCall(this, null, nameof(Save));

            DatabaseServiceRw.SaveJob(Job);
            ResetJobToInitialState();
        }
        public void SaveAs(string name)
        {
            Logger.LogCall(this, new()
            {
                { "name", Job.Name }
            }, nameof(SaveAs));

            // SaveJobAs returns the id of the new copy, which the reset then loads so this item
            // continues from that stored job.
            var id = DatabaseServiceRw.SaveJobAs(
                Job, name);

            ResetJobToInitialState(id);
        }

        /// <summary>
        /// With no id the current job is reloaded; Job keeps its object and takes the loaded state
        /// through ReloadInitialState.
        /// </summary>
        public void ResetJobToInitialState(string id = null)
        {
            Logger.LogCall(this, null, nameof(ResetJobToInitialState));

            var jobModel = DatabaseServiceRw.GetJob(id ?? Id);
            Job.ReloadInitialState(jobModel);
            // Cleared so CheckIsDirty reads the etag again instead of keeping one from before the
            // save.
            _jobEtagInStorage = null;

            InitialModel = GetSerializedModelForCompare();
            CheckIsDirty();
        }

        /// <summary>
        /// Disposes any previous preview jobs and builds runtime jobs from the model. It then
        /// raises OnPreviewUpdated and OnSelectedJobPreviewJobChanged once the new list and
        /// selection are set.
        /// </summary>
        public async Task RefreshPreview(bool debugVerbose = false, bool debugTrace = false)
        {
            Logger.LogCall(this, new()
            {
                { "debugVerbose", debugVerbose.ToString() },
                { "debugTrace", debugTrace.ToString() }
            }, nameof(RefreshPreview));

            Logger.LogDebug("User created preview for '{name}' {id}", Name, Id); // Log detailed debug information

            DisposePreviewJobs();
            var jobCreator = RuntimeJobCreatorFactory.CreateInstance();
            JobModelRw runnerModel;
            // A data-collection project previews its DistributionJob; any other job is used
            // directly as a JobModelRw.
            if (Job is DataCollectionProjectModelRw dataCollectionJob)
                runnerModel = dataCollectionJob.DistributionJob;
            else
                runnerModel = Job as JobModelRw;
        

            var runtimeJobs = await jobCreator.CreateRuntimeJobs(runnerModel);
            PreviewJobs = runtimeJobs.Select(x => new TestPreviewJob(x, debugVerbose, debugTrace, Logger)).ToList();

            // Each preview job's OnUpdate receives the handlers attached to
            // OnPreviewProgressUpdated at this moment; handlers added later reach preview jobs
            // only after the next refresh.
            PreviewJobs.ForEach(x => x.OnUpdate += OnPreviewProgressUpdated);

            // Snapshot for CheckIsDirty: later edits that change the serialized model make
            // IsPreviewOutOfDate true.
            _previewJson = GetSerializedModelForCompare();
            // Null when no runtime jobs were created.
            SelectedPreviewJob = PreviewJobs?.FirstOrDefault();

            OnPreviewUpdated?.Invoke();
            OnSelectedJobPreviewJobChanged?.Invoke();
        }

        public void SelectPreviewJob(TestPreviewJob previewJob)
        {
            // IndexOf yields -1 for a job not in the list, while SelectedPreviewJob is still set.
            ActivePreviewJob = PreviewJobs.IndexOf(previewJob);
            SelectedPreviewJob = previewJob;
            OnSelectedJobPreviewJobChanged?.Invoke();
        }

        /// <summary>
        /// Recomputes IsDirty, IsOutOfDate and IsPreviewOutOfDate from the storage etag and the
        /// current serialization.
        /// </summary>
        public void CheckIsDirty()
        {
            if (string.IsNullOrEmpty(_jobEtagInStorage))
                _jobEtagInStorage = DatabaseServiceRw.GetJobEtag(Job.Id);

            var isStorageDirty = _jobEtagInStorage != Job.Etag;
            _currentSaveModel = GetSerializedModelForCompare();

            var isJobDirty = InitialModel != _currentSaveModel;
            // Example: before any preview _previewJson is null, so the preview counts as in sync;
            // after RefreshPreview, an edit that changes the serialized model makes the strings
            // differ and the preview out of date.
            var isPreviewInSync = string.IsNullOrEmpty(_previewJson) || _previewJson == _currentSaveModel;

            // Returns without raising OnPropertiesUpdated when IsDirty equals the job result,
            // IsOutOfDate equals the storage result and IsPreviewOutOfDate is the opposite of the
            // in-sync result.
            if (
                IsDirty == isJobDirty &&
                IsOutOfDate == isStorageDirty &&
                IsPreviewOutOfDate != isPreviewInSync
                )
                return;

            IsPreviewOutOfDate = !isPreviewInSync;
            // A changed etag in storage also counts as dirty, even with no local edits.
            IsDirty = isStorageDirty || isJobDirty;
            IsOutOfDate = isStorageDirty;
            OnPropertiesUpdated?.Invoke();
        }

        /// <summary>
        /// Id and Name are cleared so that serializations differing only in those fields compare
        /// equal.
        /// </summary>
        protected string GetSerializedModelForCompare()
        {
            var saveModel = Job.ToSaveModel();
            saveModel.Id = null;
            saveModel.Name = null;
            return JsonConvert.SerializeObject(saveModel, KnownTypesBinder.JsonSettings);
        }

        /// <summary>
        /// Raises OnPropertiesUpdated only when the value changes, so the once-per-second conflict
        /// checks fire no event when nothing changed.
        /// </summary>
        public void SetConflictWarning(bool conflict)
        {
            if (IsSaveConflictWarning == conflict)
                return;

            IsSaveConflictWarning = conflict;
            OnPropertiesUpdated?.Invoke();
        }

        /// <summary>
        /// Unsubscribes from the repository so it no longer calls back into this item, then
        /// disposes the preview jobs.
        /// </summary>
        public void Dispose()
        {
            Logger.LogDisposal(this);

            if (DatabaseRepositoryService != null)
                DatabaseRepositoryService.OnJobUpdated -= OnJobUpdated;

            DisposePreviewJobs();
        }

        private void DisposePreviewJobs()
        {
            if (PreviewJobs == null)
                return;

            // Removes the handlers currently on OnPreviewProgressUpdated from each preview job
            // before disposing it.
            PreviewJobs.ForEach(x => x.OnUpdate -= OnPreviewProgressUpdated);
            foreach (var job in PreviewJobs)
            {
                // An error from one job's Dispose is ignored so the remaining jobs are still
                // disposed.
                try
                {
                    job.Dispose();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Gets the job as the specified type, if it's the correct type. This is primarily
        /// to handle the MDC usecase, which contains both a job and distribution job. This allows
        /// the services to determine that type that should be returned - using a custom JobOpener.
        /// See: GetJob() in DataCollectionJobOpener and GetJob() in JobOpener.
        /// </summary>
        public T GetJob<T>() where T : class, BusinessLayer.Database.Model.Job.IProjectModelRw
        {
            return Job as T;
        }
    }
}
