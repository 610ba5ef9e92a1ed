/*
 * Coordinates a data-collection workflow in which projects hold input forms built from uploaded
 * spreadsheets, and contributors and approvers edit, submit, approve, reject and recall those
 * forms. Each mutating method loads a project or form from the repository, changes it, and writes
 * it back before anything else happens. Most then record an activity entry, route a trigger, or do
 * both. Form-state changes are announced by publishing a named customer event, and the constructor
 * subscribes to that same event, so OnFormStatusChanged is raised by the handler rather than
 * directly. The read side flattens approved (and optionally submitted) form data into a DataTable
 * whose columns match GetDataModelColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;

public class DataCollectionService : IDataCollectionService
{
	private readonly ILogger<IDataCollectionService> _logger;
	private readonly IDataCollectionRepositoryService _dataCollectionRepositoryService;
	private readonly IContactRepositoryService _contactRepositoryService;
	private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
	private readonly ITriggerRoutingService _triggerRoutingService;
	private readonly ICustomerEventService _customerEventService;
	private readonly ISettingsRepositoryService _settingsService;
	/// <summary>
	/// Raised only from the customer-event handler, never directly by the methods that change
	/// forms, so subscribers hear about every change the event service delivers to this instance.
	/// </summary>
	public event Action OnFormStatusChanged;

	#region Implicit Methods

	/// <summary>
	/// The logger is optional and defaults to null; it goes through GetLoggerOrDefault, so _logger
	/// is used afterwards without a null check.
	/// </summary>
	public DataCollectionService(IDataCollectionRepositoryService dataCollectionRepositoryService, IContactRepositoryService contactRepositoryService, IAuthenticationRepositoryService authenticationRepositoryService, ITriggerRoutingService triggerRoutingService, ICustomerEventService customerEventService, ISettingsRepositoryService settingsService, ILogger<IDataCollectionService> logger = null)
	{
		this._dataCollectionRepositoryService = dataCollectionRepositoryService;
		this._contactRepositoryService = contactRepositoryService;
		this._authenticationRepositoryService = authenticationRepositoryService;
		this._triggerRoutingService = triggerRoutingService;
		this._customerEventService = customerEventService;
		this._settingsService = settingsService;

		// Subscribing here pairs with every InvokeEvent call below, which is how a form change
		// turns into an OnFormStatusChanged notification.
		this._customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;

		_logger = logger.GetLoggerOrDefault<IDataCollectionService>();
		_logger.LogConstruction(this);
	}

	private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
	{
		// Both sides build the name with nameof, giving
		// "DataCollectionService.OnFormStatusChanged", so renaming the class or event keeps
		// publisher and listener in step; args is ignored.
		if (eventName == $"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}")
		{
			OnFormStatusChanged?.Invoke();
		}
	}

	#endregion

	/// <summary>
	/// Setting the status the project already has returns early, so no save, activity entry or
	/// trigger happens; otherwise the project is saved first, then the activity is recorded, then
	/// the trigger is routed.
	/// </summary>
	public void SetProjectStatus(string projectId, ProjectStatusTypeEnum statusType, string userAccountId)
	{
		var project = _dataCollectionRepositoryService.GetProject(projectId);

		// Captured before the overwrite so the activity message can show the old-to-new change.
		var oldProjectStatus = project.ProjectStatus;

		if (statusType == project.ProjectStatus)
			return;

		project.ProjectStatus = statusType;

		_dataCollectionRepositoryService.SetProject(project);

		var updateDataProjectActivityMessage = $"Project status changed from '{oldProjectStatus.GetDisplayName()}' to '{statusType.GetDisplayName()}'";
		var dataProjectActivityModel = new DataCollectionActivityModel("Project Status", updateDataProjectActivityMessage)
		{
			UserAccountId = userAccountId,
			ContactName = GetAccountUserName(userAccountId)
		};

		RecordTask(projectId, dataProjectActivityModel);

		_triggerRoutingService.Trigger(new ProjectStatusTriggerStateInfo(statusType, projectId, userAccountId));
	}

	/// <summary>
	/// Reuses the project's form whose FormName equals fileName, or starts a new one owned by the
	/// job's contact, then replaces its field map and system data from the workbook in the stream.
	/// </summary>
	public void RefreshInputForm(string projectId, RuntimeJobV5 job, string fileName, Stream fileStream)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForms(projectId).FirstOrDefault(x => x.FormName == fileName) ?? new InputForm(fileName, job?.SaveContactModel?.Id);

		// An existing form keeps any contact already assigned; the job's contact is applied only
		// when the form has none.
		if (string.IsNullOrEmpty(inputForm.ContactId))
		{
			if (!string.IsNullOrEmpty(job?.SaveContactModel?.Id))
			{
				inputForm.ContactId = job.SaveContactModel.Id;
			}
		}

		var inputFile = new InputFile(fileName);

		var xlBook = new XlBook(AsposeUtils.LoadFromStream(fileStream), _settingsService);
		var data = xlBook.GetInputCells();

		inputForm.FormFields = xlBook.FormFieldsMap;
		inputForm.RecordSystemRefresh(inputFile.Id, data);

		_dataCollectionRepositoryService.RecordInputFormFile(projectId, inputForm, inputFile, job, fileStream);
	}

	/// <summary>
	/// Contributor and approver edits are saved with false as the last SetInputForm argument, while
	/// status, assignment and reset changes pass true; these two methods record no activity and
	/// publish no event.
	/// </summary>
	public void RecordContributorFormChanges(string projectId, string formId, string contactId, List<TupleValue> cellValues, List<TupleComment> cellComments)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.SaveContributorModifications(cellValues, cellComments, contactId);

		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, false);
	}

	public void RecordApproverFormChanges(string projectId, string formId, string contactId, List<TupleComment> cellComments)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.SaveApproverModifications(cellComments, contactId);

		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, false);
	}

	/// <summary>
	/// Replaces the contributor and approver assignments wholesale, and logs the new pair as an
	/// object on the activity entry.
	/// </summary>
	public void UpdateFormConfiguration(string projectId, string formId, string contactId, List<string> approverIds, string userAccountId)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.ContactId = contactId;
		inputForm.ApproverIds = approverIds;

		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		var message = $"Assignments for '{inputForm.FormNameWithoutExtension}' were updated";

		var dataProjectActivityModel = new DataCollectionActivityModel("Form Assignments", message)
		{
			InputFormId = inputForm.Id,
			InputFormName = inputForm.FormNameWithoutExtension,
			UserAccountId = userAccountId,
			ContactName = GetAccountUserName(userAccountId)
		};

		dataProjectActivityModel.AddObject("Assignments", new { contactId, approverIds });

		RecordTask(projectId, dataProjectActivityModel);
	}

	public void ResetForm(string projectId, string formId, string userAccountId)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		// Copied with ToList before ResetForm so the activity entry keeps the frames as they were,
		// not the cleared state.
		var revertedDataFrames = inputForm.DataFrames.ToList();

		inputForm.ResetForm();
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		var message = $"Data for '{inputForm.FormNameWithoutExtension}' was reset";

		var dataProjectActivityModel = new DataCollectionActivityModel("Reset Data", message)
		{
			InputFormId = inputForm.Id,
			InputFormName = inputForm.FormNameWithoutExtension,
			UserAccountId = userAccountId,
			ContactName = GetAccountUserName(userAccountId)
		};

		dataProjectActivityModel.AddObject("Reverted DataFrames", revertedDataFrames);

		RecordTask(projectId, dataProjectActivityModel);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	/// <summary>
	/// invokeContactId is the actor passed to the trigger and activity log, while contactId goes to
	/// the form itself; the order is save, then Trigger, then publish, and the four methods below
	/// follow the same pattern.
	/// </summary>
	public void SubmitForm(string invokeContactId, string projectId, string formId, string contactId, string commentary)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.ContributorSubmitChanges(commentary, contactId);
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		Trigger(FormStatusChangeTypeEnum.Submitted, projectId, inputForm, invokeContactId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	public void RejectForm(string invokeContactId, string projectId, string formId, string contactId, string commentary)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.Reject(commentary, contactId);
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		Trigger(FormStatusChangeTypeEnum.Rejected, projectId, inputForm, invokeContactId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	public void ApproveForm(string invokeContactId, string projectId, string formId, string contactId, string commentary)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.Approve(commentary, contactId);
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		Trigger(FormStatusChangeTypeEnum.Approved, projectId, inputForm, invokeContactId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	public void RecallSubmittedForm(string invokeContactId, string projectId, string formId)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		inputForm.RecallSubmittedFrame();
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		Trigger(FormStatusChangeTypeEnum.RecallSubmitted, projectId, inputForm, invokeContactId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	public void RecallApprovedForm(string invokeContactId, string projectId, string formId)
	{
		var inputForm = _dataCollectionRepositoryService.GetInputForm(projectId, formId);

		// Only this recall checks for a missing form, failing with the project and form ids in the
		// message.
		if (inputForm == null)
		{
			throw new Exception($"Missing input form'{projectId}.{formId}'");
		}

		inputForm.RecallApprovedFrame();
		_dataCollectionRepositoryService.SetInputForm(projectId, inputForm, true);

		Trigger(FormStatusChangeTypeEnum.RecallApproved, projectId, inputForm, invokeContactId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	/// <summary>
	/// Returns null without publishing when TryCreateLock reports the form is already locked; on
	/// success the lock object is handed this service instance.
	/// </summary>
	public InputFormLock LockForm(string projectId, string formId, string contactId)
	{
		var isLocked = _dataCollectionRepositoryService.TryCreateLock(projectId, formId);

		if (isLocked)
		{
			_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);

			return new InputFormLock(projectId, formId, contactId, this);
		}

		return null;
	}

	public void UnlockForm(string projectId, string formId)
	{
		_dataCollectionRepositoryService.ReleaseLock(projectId, formId);

		_customerEventService.InvokeEvent($"{nameof(DataCollectionService)}.{nameof(OnFormStatusChanged)}", null);
	}

	/// <summary>
	/// Routes the form-status trigger and then logs an activity whose message reads the form's
	/// status after the change, so it shows the new state; the actor is named through contribution
	/// contacts, not accounts.
	/// </summary>
	private void Trigger(FormStatusChangeTypeEnum formStatusChangeType, string projectId, InputForm inputForm, string invokeContactId)
	{
		_triggerRoutingService.Trigger(
			new FormStatusTriggerStateInfo(projectId, inputForm.Id, formStatusChangeType, invokeContactId));

		//Activity
		{
			var message = $"Form status for '{inputForm.FormNameWithoutExtension}' changed to '{inputForm.GetStatusString()}'";

			var dataProjectActivityModel = new DataCollectionActivityModel(formStatusChangeType.GetDisplayName(), message)
			{
				InputFormId = inputForm.Id,
				InputFormName = inputForm.FormNameWithoutExtension,
				ContributionContactId = invokeContactId,
				ContactName = GetContributionUserName(invokeContactId)
			};

			dataProjectActivityModel.AddObject("Current Frame", new {inputForm.CurrentFrame});

			RecordTask(projectId, dataProjectActivityModel);
		}
	}

	/// <summary>
	/// Public pass-through, so callers outside this class add activity entries in the same way.
	/// </summary>
	public void RecordTask(string projectId, DataCollectionActivityModel dataCollectionActivityModel)
	{
		_dataCollectionRepositoryService.RecordTask(projectId, dataCollectionActivityModel);
	}

	/// <summary>
	/// Folds each form's FormFields into one DataModelInfo keyed by the form name without
	/// extension; the early return yields the same empty result the loop would.
	/// </summary>
	public DataModelInfo GetDataModelInfo(string projectId)
	{
		var inputForms = _dataCollectionRepositoryService.GetInputForms(projectId);

		if (!inputForms.Any())
		{
			return new DataModelInfo();
		}

		var info = new DataModelInfo();

		foreach (var form in inputForms)
		{
			foreach (var dataModelField in form.FormFields)
			{
				info.AddDataModel(form.FormNameWithoutExtension, dataModelField.Key, dataModelField.Value);
			}
		}

		return info;
	}

	/// <summary>
	/// The fixed Form.* and Data.* headers plus one Fields.&lt;name&gt; per model field are sorted
	/// by the default string comparer, for example "Data.CellName" before "Fields.Region" before
	/// "Form.ApprovalDate". The DataTable in GetDataModelData holds the same set of names in a
	/// different order.
	/// </summary>
	public List<string> GetDataModelColumns(string projectId, string dataModelName)
	{
		var dataModelFields = GetDataModelInfo(projectId).GetDataModelFields(dataModelName);

		var headers = new List<string>()
		{
			"Form.Name",
			"Form.DataModel",
			"Form.Contributor",
			"Form.Approver",
			"Form.Status",
			"Form.SubmissionDate",
			"Form.ApprovalDate",
			"Data.TupleId",
			"Data.CellName",
			"Data.NewValue",
			"Data.OldValue",
			"Data.NewValueString",
			"Data.OldValueString"
		};

		foreach (var x in dataModelFields)
		{
			headers.Add($"Fields.{x}");
		}

		return headers.OrderBy(x => x).ToList();
	}

	public DataTable GetDataModelData(string projectId, string dataModelName, bool includeUnapprovedData)
	{
		// Approved forms are always exported; submitted but unapproved forms are added only when
		// includeUnapprovedData is true.
		var forms = _dataCollectionRepositoryService.GetInputForms(projectId).Where(x => x.IsApproved || (includeUnapprovedData && x.IsSubmitted)).ToList();
		var dataModelInfo = GetDataModelInfo(projectId);

		var dataModelFields = dataModelInfo.GetDataModelFields(dataModelName);

		// Any field-mapping error across the project's forms aborts the export, and the message
		// lists every error on its own line.
		if (!dataModelInfo.IsValid)
		{
			throw new Exception(dataModelInfo.InputFormFieldErrors.ToDelimitedList(Environment.NewLine));
		}

		// Built once per export for email lookups; ToDictionary throws if two contacts share an
		// Id.
		var contacts = _contactRepositoryService
			.GetContributionContacts()
			.ToDictionary(x => x.Id, x => x);

		var dataTable = new DataTable();

		dataTable.Columns.Add("Form.Name", typeof(string));
		dataTable.Columns.Add("Form.DataModel", typeof(string));
		dataTable.Columns.Add("Form.Contributor", typeof(string));
		dataTable.Columns.Add("Form.Approver", typeof(string));
		dataTable.Columns.Add("Form.Status", typeof(string));
		dataTable.Columns.Add("Form.SubmissionDate", typeof(DateTime));
		dataTable.Columns.Add("Form.ApprovalDate", typeof(DateTime));

		foreach (var x in dataModelFields)
		{
			dataTable.Columns.Add($"Fields.{x}", typeof(string));
		}

		dataTable.Columns.Add("Data.TupleId", typeof(string));
		dataTable.Columns.Add("Data.CellName", typeof(string));
		dataTable.Columns.Add("Data.NewValue", typeof(decimal));
		dataTable.Columns.Add("Data.OldValue", typeof(decimal));
		dataTable.Columns.Add("Data.NewValueString", typeof(string));
		dataTable.Columns.Add("Data.OldValueString", typeof(string));

		foreach (var form in forms)
		{
			var dataFrameItems = form.GetDataFrameItems();

			// Only tuples that the system frame defines for this data model are allowed, so
			// contributor cells whose tuple is absent from the system frame are left out.
			var permittedTuples = dataFrameItems.SystemFrame.CellValues.Where(x => x.FormName == dataModelName).Select(x => x.Tuple).ToList();

			var contributorData = dataFrameItems.ContributorFrame.CellValues.Where(x => x.FormName == dataModelName && permittedTuples.Contains(x.Tuple)).ToList();

			// Falls back to the raw contact id when no contact matches; the approver is an empty
			// string when the form has no approver frame.
			var contributorEmail = contacts.GetValueOrDefault(form.ContactId)?.Email ?? form.ContactId;
			var approverEmail = dataFrameItems.ApproverFrame == null
				? string.Empty
				: contacts.GetValueOrDefault(dataFrameItems.ApproverFrame.OwnerContactId)?.Email ?? dataFrameItems.ApproverFrame.OwnerContactId;

			foreach (var tuple in contributorData)
			{
				var row = dataTable.NewRow();

				row["Form.Name"] = form.FormNameWithoutExtension;
				row["Form.DataModel"] = dataModelName;
				row["Form.Contributor"] = contributorEmail;
				row["Form.Approver"] = approverEmail;
				row["Form.Status"] = form.GetStatusString();
				row["Form.SubmissionDate"] = dataFrameItems.ContributorFrame.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss");
				// A form without an approver frame gets DBNull in the approval date column instead
				// of a date.
				row["Form.ApprovalDate"] = dataFrameItems.ApproverFrame?.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss") ?? (object) DBNull.Value;

				// A tuple holds one value per model field, joined by "####": with fields [Region,
				// Product], "North####Widgets" fills Fields.Region with North and Fields.Product
				// with Widgets. A different count throws.
				var tupleList = tuple.Tuple.Split("####");

				if (tupleList.Length != dataModelFields.Count)
				{
					throw new Exception($"Tuple '{tuple.Tuple}' does not match the expected number of fields '{dataModelFields.Count}'");
				}

				// The hash input starts with the form name, so the same tuple in two forms gets
				// different ids, for example "Budget|North|Widgets".
				var hashList = new List<string>() { form.FormNameWithoutExtension };

				for (var i = 0; i < dataModelFields.Count ; i++)
				{
					row[$"Fields.{dataModelFields[i]}"] = tupleList[i];

					hashList.Add(tupleList[i]);
				}

				// A value that fails to parse becomes 0 in the decimal columns; the raw text is
				// still kept in the *String columns.
				// The values are a double's text, which writes small and large numbers with an
				// exponent (0.00005 as 5E-05).
				decimal.TryParse(tuple.ModifiedValue, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, null, out var modifiedValue);
				// The null format provider means the current culture decides the decimal and group
				// separators.
				decimal.TryParse(tuple.OriginalValue, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, null, out var originalValue);

				// The id depends only on the form name and tuple values, so a row keeps the same
				// id across exports even when its cell values change.
				row["Data.TupleId"] = HashUtils.Hash(hashList.ToDelimitedList("|"));
				row["Data.CellName"] = tuple.CellName;
				row["Data.NewValue"] = modifiedValue;
				row["Data.OldValue"] = originalValue;
				row["Data.NewValueString"] = tuple.ModifiedValue;
				row["Data.OldValueString"] = tuple.OriginalValue;

				dataTable.Rows.Add(row);
			}
		}

		return dataTable;
	}

	/// <summary>
	/// Loads every contribution contact and builds a dictionary on each call, returning the email
	/// or, when no contact matches, the id itself.
	/// </summary>
	public string GetContributionUserName(string userId)
	{
		var user = _contactRepositoryService.GetContributionContacts().ToDictionary(x => x.Id, x => x).GetValueOrDefault(userId);

		return user?.Email ?? userId;
	}

	/// <summary>
	/// Looks up an account rather than a contribution contact, falling back to the id when no
	/// account is found.
	/// </summary>
	public string GetAccountUserName(string userId)
	{
		var user = _authenticationRepositoryService.GetAccount(userId);

		return user?.UserName ?? userId;
	}
}
