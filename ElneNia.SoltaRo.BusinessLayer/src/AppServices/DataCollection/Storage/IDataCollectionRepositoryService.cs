/*
 * Declares the storage contract for data collection, where projects hold input forms and each form
 * holds input files that carry a runtime job and stream content. The contract also covers per-form
 * locks and recorded tasks per project. Every form, file, lock and task call is addressed by a
 * project id, and file calls also by a form id, so a caller walks from project to form to file.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage
{
    public interface IDataCollectionRepositoryService
    {
        /// <summary>
        /// Handlers receive a single string; SetInputForm's raiseEvent parameter sits beside this
        /// event.
        /// </summary>
        event Action<string>? OnFormChanged;

        List<Project> GetProjects();

        Project GetProject(string id);

        void SetProject(Project project);

        void RemoveProject(string id);

        List<InputForm> GetInputForms(string projectId);

        InputForm GetInputForm(string projectId, string id);

        void SetInputForm(string projectId, InputForm inputForm, bool raiseEvent);

        void RemoveInputForm(string projectId, string id);

        List<InputFile> GetInputFormFiles(string projectId, string formId);

        InputFile GetInputFormFile(string projectId, string formId, string fileId);

        ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.RuntimeJobV5 GetInputFormFileJob(string projectId, string formId, string fileId);

        Stream GetInputFormFileStream(string projectId, string formId, string fileId, ElneNia.Utils.Service.StreamFactory streamFactory);

        /// <summary>
        /// Takes the job and the file stream together with the form and file objects, the same
        /// pieces that GetInputFormFileJob and GetInputFormFileStream return by id.
        /// </summary>
        void RecordInputFormFile(string projectId, InputForm inputForm, InputFile inputFile, ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.RuntimeJobV5 job, Stream fileStream);

        List<InputFormLockFile> GetLocks(string projectId);

        /// <summary>
        /// Reports through its bool whether a lock on the form was created; a caller that gets true
        /// pairs it with ReleaseLock on the same ids.
        /// </summary>
        bool TryCreateLock(string projectId, string formId);

        void ReleaseLock(string projectId, string formId);

        string GetProjectFolder(string id);

        void Cleanup();

        void RecordTask(string projectId, Activity.DataCollectionActivityModel dataCollectionActivityModel);

        List<Activity.DataCollectionActivityModel> GetTasks(string projectId);

        Activity.DataCollectionActivityModelData GetTaskData(string projectId, string taskId);
    }
}
