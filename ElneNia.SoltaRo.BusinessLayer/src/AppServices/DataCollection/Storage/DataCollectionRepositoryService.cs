/*
 * Persists data-collection projects, their input forms, uploaded input files, form locks and
 * activity logs as JSON items and streams in repository storage, under a workspace-scoped tree
 * built by the path helpers at the bottom. Each public method builds a path from the workspace id
 * and the project, form or file ids, then reads, writes or deletes through the repository storage
 * service. The database is consulted only to filter project folders by existing job ids. Form
 * saves can raise a named customer event, which this service also listens for and relays as
 * OnFormChanged. GetInputForm and SetInputForm share one monitor per instance.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage
{
    public class DataCollectionRepositoryService : IDataCollectionRepositoryService
    {
        private readonly IWorkspaceLocator _workspaceLocator;
        private readonly IRepositoryStorageService _repositoryStorageService;
        private readonly IDataCollectionDatabaseServiceRw _dataCollectionDatabaseServiceRw;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Optional; when null, form-change events are neither sent nor received, so OnFormChanged
        /// never fires.
        /// </summary>
        private readonly ICustomerEventService? _customerEventService;
        private readonly ILogger _logger;
        /// <summary>
        /// Raised with the argument string of the relayed customer event, which SetInputForm fills
        /// with the form id.
        /// </summary>
        public event Action<string>? OnFormChanged;
        /// <summary>
        /// Monitor shared by GetInputForm and SetInputForm, so within this instance a form.json
        /// read never overlaps a write.
        /// </summary>
        private readonly object _lock = new object();


        public DataCollectionRepositoryService(
            IWorkspaceLocator workspaceLocator,
            IRepositoryStorageService repositoryStorageService,
            IDataCollectionDatabaseServiceRw dataCollectionDatabaseServiceRw,
            IAuditService auditService,
            ICustomerEventService? customerEventService = null,
            ILogger<IDatasourceRepositoryService>? logger = null)
        {
            _workspaceLocator = workspaceLocator;
            _repositoryStorageService = repositoryStorageService;
            _dataCollectionDatabaseServiceRw = dataCollectionDatabaseServiceRw;
            _auditService = auditService;
            _customerEventService = customerEventService;
            _logger = _logger = logger.GetLoggerOrDefault();

            this._logger.LogConstruction(this);
            // Because the handler filters only by event name, any invocation of the form-changed
            // name on the customer event service reaches OnFormChanged, including the ones this
            // service sends itself.
            if (_customerEventService != null)
            {
                _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
            }
        }


        private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
        {
            // Only this one event name is relayed; every other customer event is ignored.
            if(eventName== "IDataCollectionRepositoryService.OnFormChanged")
            {
                OnFormChanged?.Invoke(args);
            }
        }

        public List<Project> GetProjects()
        {
            // Folder names are matched against job ids. For example, folders {a, b, c} with jobs
            // {a, c} yield projects a and c, and a job without a folder is not listed.
            List<string> validProjectIds = _dataCollectionDatabaseServiceRw.GetJobs().Select(x => x.Id).ToList();
            return _repositoryStorageService.GetFolders(GetProjectsFolder())
                .Where(x => validProjectIds.Contains(x))   // Note, currently, all this does it validate the job.Id, the job may not have any forms (even worse, the job might not have input files, etc)
                .Select(GetProject)
                .ToList();
        }

        public Project GetProject(string id)
        {
            // A missing project.json yields a blank Project carrying only the id, so a valid
            // folder without metadata still appears in GetProjects.
            var project = _repositoryStorageService.GetItem<Project>(GetProjectFolder(id) + "/project.json");
            if (project == null)
            {
                project = new Project();
                project.Id = id;
            }

            return project;
        }

        public void SetProject(Project project)
        {
            // Overwrites project.json in the folder derived from project.Id.
            _repositoryStorageService.SetItem(GetProjectFolder(project.Id) + "/project.json", project);
        }

        public void RemoveProject(string id)
        {
            // Deletes the project folder, under which the project's forms, files, locks and
            // activity logs are stored.
            _repositoryStorageService.DeleteFolder(GetProjectFolder(id));
        }

        public List<InputForm> GetInputForms(string projectId)
        {
            // Each subfolder of Forms is taken as a form id. A subfolder lacking form.json makes
            // the whole call throw through GetInputForm.
            return _repositoryStorageService.GetFolders(GetFormsFolder(projectId))
                .Select(x => GetInputForm(projectId, x))
                .OrderBy(x => x.FormName)
                .ToList();
        }

        public InputForm GetInputForm(string projectId, string formId)
        {
            lock (_lock)
            {
                // Throws rather than returning null, so callers always receive a form object.
                return _repositoryStorageService.GetItem<InputForm>(GetFormFolder(projectId, formId) + "/form.json")
                       ?? throw new Exception($"Missing input form'{projectId}.{formId}'");
            }
        }



        public void SetInputForm(string projectId, InputForm inputForm, bool raiseEvent)
        {
            lock (_lock)
            {
                _repositoryStorageService.SetItem(GetFormFolder(projectId, inputForm.Id) + "/form.json", inputForm);
            }

            // The event is raised after the monitor is released, so handlers on other threads that
            // reread the form are not held up by this write.
            if (raiseEvent)
            {
                _customerEventService?.InvokeEvent("IDataCollectionRepositoryService.OnFormChanged", inputForm.Id);
            }
        }

        public void RemoveInputForm(string projectId, string id)
        {
            _repositoryStorageService.DeleteFolder(GetFormFolder(projectId, id));
        }

        public List<InputFile> GetInputFormFiles(string projectId, string formId)
        {
            // Files come back oldest first by CreatedDate. Each subfolder must hold file.json, or
            // GetInputFormFile throws.
            return _repositoryStorageService.GetFolders(GetFormFilesFolder(projectId, formId) ?? "")
                .Select(x => GetInputFormFile(projectId, formId, x))
                .OrderBy(x => x.CreatedDate)
                .ToList();
        }

        public InputFile GetInputFormFile(string projectId, string formId, string fileId)
        {
            return _repositoryStorageService.GetItem<InputFile>(GetFormFileFolder(projectId, formId, fileId) + "/file.json")
                   ?? throw new Exception($"Missing input form file'{projectId}.{formId}.{fileId}'");
        }

        public RuntimeJobV5? GetInputFormFileJob(string projectId, string formId, string fileId)
        {
            // Returns null instead of throwing when the runtime job snapshot is missing.
            return _repositoryStorageService.GetItem<RuntimeJobV5>(GetFormFileFolder(projectId, formId, fileId) + "/runtimeJob.json");
        }

        public Stream? GetInputFormFileStream(string projectId, string formId, string fileId, StreamFactory streamFactory)
        {
            // file.json is read first because the content is stored under the file's own name, not
            // a fixed one; a missing file.json throws here.
            var inputFile = GetInputFormFile(projectId, formId, fileId);
            return _repositoryStorageService.GetItemAsStream(GetFormFileFolder(projectId, formId, fileId) + "/" + inputFile.FileName, streamFactory);
        }

        public void RecordInputFormFile(
            string projectId,
            InputForm inputForm,
            InputFile inputFile,
            RuntimeJobV5 job,
            Stream fileStream)
        {
            var folder = GetFormFileFolder(projectId, inputForm.Id, inputFile.Id);
            // The job snapshot, metadata and content are all written before the form is saved, so
            // the change event raised by SetInputForm comes after the file is stored.
            _repositoryStorageService.SetItem(folder + "/runtimeJob.json", job);
            _repositoryStorageService.SetItem(folder + "/file.json", inputFile);
            _repositoryStorageService.SetItem(folder + "/" + inputFile.FileName, fileStream);

            // The caller's updated inputForm is saved with raiseEvent set to true.
            SetInputForm(projectId, inputForm, true);
        }

        public List<InputFormLockFile> GetLocks(string projectId)
        {
            return _repositoryStorageService.GetItems<InputFormLockFile>(GetLocksFolder(projectId));
        }

        public bool TryCreateLock(string projectId, string formId)
        {
            // A form counts as locked while its Locks/{formId}.json item exists; if that item is
            // already there, no lock is written and false is returned.
            var path = GetLockFile(projectId, formId);
            if (_repositoryStorageService.ItemExists(path))
            {
                return false;
            }

            _repositoryStorageService.SetItem(path, new InputFormLockFile(formId));
            return true;
        }

        public void ReleaseLock(string projectId, string formId)
        {
            var path = GetLockFile(projectId, formId);
            // Removing the lock file lets TryCreateLock succeed again for this form.
            _repositoryStorageService.DeleteItem(path);
        }

        public void RecordTask(string projectId, DataCollectionActivityModel dataCollectionActivityModel)
        {
            var activityLogEntryFolder = GetActivityLogEntryFolder(projectId);
            var activityLogDataFolder = GetActivityLogDataFolder(projectId);

            // Both items use the activity id as the file name. The entry file holds the full
            // model, and the data file holds only its DataObjects, which GetTaskData reads back.
            _repositoryStorageService.SetItem(activityLogEntryFolder + "/" + dataCollectionActivityModel.Id + ".json", dataCollectionActivityModel);
            _repositoryStorageService.SetItem(activityLogDataFolder + "/" + dataCollectionActivityModel.Id + ".json", dataCollectionActivityModel.DataObjects);
        }

        public List<DataCollectionActivityModel> GetTasks(string projectId)
        {
            // Ordered by CreatedTime, so the activity log reads oldest first.
            return _repositoryStorageService.GetItems<DataCollectionActivityModel>(GetActivityLogEntryFolder(projectId))
                .OrderBy(x => x.CreatedTime)
                .ToList();
        }

        public DataCollectionActivityModelData GetTaskData(string projectId, string taskId)
        {
            // Throws if no data file exists for taskId.
            return _repositoryStorageService.GetItem<DataCollectionActivityModelData>(GetActivityLogDataFolder(projectId) + "/" + taskId + ".json")
                   ?? throw new Exception($"Missing task data for '{projectId}.{taskId}'");
        }

        public void Cleanup()
        {
            // Cleanup is used to release locks. If we are starting up, there should be no locks
            // so we just delete them all
            _repositoryStorageService.GetFolders(GetProjectsFolder())
                .ForEach(projectId =>
                {
                    var locksFolder = GetLocksFolder(projectId);
                    _repositoryStorageService.DeleteFolder(locksFolder);
                });
        }

        #region Paths

        private string GetProjectsFolder()
        {
            // Root of all project data: for example, workspace w1 gives
            // Segments/w1/Contribution/Projects. Every other path helper builds on this.
            return "Segments/" + _workspaceLocator.GetWorkspaceId() + "/Contribution/Projects";
        }

        /// <summary>
        /// Public so TriggerStorageService can place its files under the same project folder.
        /// </summary>
        public string GetProjectFolder(string id)
        {
            return GetProjectsFolder() + "/" + id;
        }

        private string GetFormsFolder(string projectId)
        {
            return GetProjectFolder(projectId) + "/Forms";
        }

        private string GetActivityLogEntryFolder(string projectId)
        {
            return GetProjectFolder(projectId) + "/Activity/Entries";
        }

        private string GetActivityLogDataFolder(string projectId)
        {
            return GetProjectFolder(projectId) + "/Activity/Data";
        }

        private string GetLocksFolder(string projectId)
        {
            return GetProjectFolder(projectId) + "/Locks";
        }

        private string GetLockFile(string projectId, string formId)
        {
            return GetLocksFolder(projectId) + "/" + formId + ".json";
        }

        private string GetFormFolder(string projectId, string formId)
        {
            return GetFormsFolder(projectId) + "/" + formId;
        }

        private string GetFormFilesFolder(string projectId, string formId)
        {
            return GetFormFolder(projectId, formId) + "/Files";
        }

        private string GetFormFileFolder(string projectId, string formId, string fileId)
        {
            // Extends GetFormFilesFolder with the file id. For example, project p1, form f1 and
            // file x give .../Projects/p1/Forms/f1/Files/x, which holds file.json, runtimeJob.json
            // and the content.
            return GetFormFolder(projectId, formId) + "/Files/" + fileId;
        }

        #endregion
    }
}
