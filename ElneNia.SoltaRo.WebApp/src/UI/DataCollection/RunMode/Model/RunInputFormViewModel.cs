using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode.Model;

/// <summary>
/// One input form of a running project as the dashboard and the contributor's list show it.
/// </summary>
public class RunInputFormViewModel
{
    private readonly Dictionary<string, ContactModel> _contacts;
    private readonly string _contributionContactId;

    public RunInputFormViewModel(string projectId, InputForm inputForm, bool isLocked,
        Dictionary<string, ContactModel> contacts, string contributionContactId)
    {
        ProjectId = projectId;
        _contacts = contacts;
        _contributionContactId = contributionContactId;
        RefreshState(inputForm, isLocked);
    }

    public string ProjectId { get; }
    public InputForm InputForm { get; private set; }
    public string Id => InputForm.Id;
    public bool IsSelected { get; set; }
    public bool IsLocked { get; private set; }
    public string Report => InputForm.FormNameWithoutExtension;
    public string Status => InputForm.GetStatusString();
    public DateTime? LastUpdate => InputForm.LastUpdated;
    public string ContactName => _contacts.GetValueOrDefault(InputForm.ContactId ?? "")?.Name ?? "";

    public string ApproverNames => string.Join(", ",
        InputForm.ApproverIds.Select(x => _contacts.GetValueOrDefault(x)?.Name).Where(x => x != null));

    /// <summary>
    /// The form is the contribution contact's own to fill in, rather than one they review.
    /// </summary>
    public bool IsMine => _contributionContactId != null && InputForm.ContactId == _contributionContactId;

    /// <summary>
    /// Takes the form as the repository now holds it; a form no longer there keeps its last state.
    /// </summary>
    public void RefreshState(InputForm inputForm, bool isLocked)
    {
        if (inputForm != null)
            InputForm = inputForm;
        IsLocked = isLocked;
    }
}
