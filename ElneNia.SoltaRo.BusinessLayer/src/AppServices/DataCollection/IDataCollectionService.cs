/*
 * Declares the data collection form workflow: refreshing a form from an uploaded file stream,
 * recording contributor values and comments or approver comments, moving a form through submit,
 * approve, reject, recall and reset, locking and unlocking it, setting project status, and reading
 * data model columns, info and table data. OnFormStatusChanged is a parameterless Action, so
 * subscribers learn only that something changed, not which form or project.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using System.Data;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;

public interface IDataCollectionService
{
    event Action OnFormStatusChanged;
    void RefreshInputForm(
        string projectId, 
        RuntimeJobV5 job, 
        string fileName,
        Stream fileStream);
    /// <summary>
    /// Both cellValues and cellComments are nullable, so a call may carry only values or only
    /// comments.
    /// </summary>
    void RecordContributorFormChanges(
        string projectId, 
        string formId, 
        string contactId,
        List<TupleValue>? cellValues,
        List<TupleComment>? cellComments);
    /// <summary>
    /// Approvers record comments only; unlike the contributor method there is no values list, and
    /// this comments list is not nullable.
    /// </summary>
    void RecordApproverFormChanges(
        string projectId,
        string formId,
        string contactId,
        List<TupleComment> cellComments);

    void UpdateFormConfiguration(
        string inputForm, 
        string id,
        string contactId,
        List<string> approverIds,
        string userAccountId);
    void SubmitForm(
        string invokeContactId, 
        string projectId, 
        string formId, 
        string commentary, 
        string contactId);
    void ApproveForm(
        string invokeContactId, 
        string projectId, 
        string formId, 
        string commentary, 
        string contactId);
    void RejectForm(
        string invokeContactId, 
        string projectId, 
        string formId, 
        string commentary, 
        string contactId);
    /// <summary>
    /// The two recall methods take no commentary or contactId, unlike submit, approve and reject.
    /// </summary>
    void RecallSubmittedForm(
        string invokeContactId, 
        string projectId, 
        string formId);
    void RecallApprovedForm(
        string invokeContactId, 
        string projectId, 
        string formId);
    /// <summary>
    /// ResetForm and SetProjectStatus take a userAccountId rather than a contact id.
    /// </summary>
    void ResetForm(
        string projectId, 
        string formId, 
        string userAccountId);
    /// <summary>
    /// Returns the lock as an InputFormLock; UnlockForm takes only the project and form, with no
    /// contact.
    /// </summary>
    InputFormLock LockForm(
        string projectId, 
        string formId, 
        string contactId);
    void UnlockForm(
        string projectId, 
        string formId);
    void SetProjectStatus(
        string projectId, 
        ProjectStatusTypeEnum statusType, 
        string userAccountId);
    string GetContributionUserName(
        string userId);
    string GetAccountUserName(
        string userId);
    void RecordTask(
        string projectId,
        DataCollectionActivityModel dataCollectionActivityModel);
    List<string> GetDataModelColumns(string projectId, string dataModelName);
    /// <summary>
    /// Gets the data model into model record for a credentialed external service.
    /// </summary>
    DataModelInfo GetDataModelInfo(string collectionProjectId);
    /// <summary>
    /// Gets the data model data.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="dataModelName">Name of the data model.</param>
    /// <param name="includeUnapprovedData"></param>
    DataTable GetDataModelData(string projectId, string dataModelName, bool includeUnapprovedData);
}
