/*
 * Stores each contact as its own JSON item under the current workspace's Database/Contacts folder,
 * named by contact Id, with the workspace ID looked up from the locator on every call. Writes and
 * deletes run under an audit context and then publish a named event through the customer event
 * service. The handler subscribed in the constructor turns that name back into OnContactsUpdated,
 * so listeners are told of changes only through the event service, and Dispose removes the
 * subscription. UpgradeStorage converts the older single-list file into this per-contact layout.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using System.Net.Mail;

using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class ContactRepositoryService : IContactRepositoryService, IDisposable
{
    /// <summary>
    /// Raised only from the event service handler, never directly by the write methods.
    /// </summary>
    public event Action OnContactsUpdated;

    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ICustomerEventService _customerEventService;
    private readonly IAuditService _auditService;
    private readonly ILogger _logger;

    public ContactRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ICustomerEventService customerEventService, ILogger<IContactRepositoryService>? logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _customerEventService = customerEventService;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        ContextualLoggerUtils.LogConstruction(_logger, this);
        _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
    }

    public void UpgradeStorage()
    {
        // Splits the old single contacts.json list into one item per contact. The old item is
        // deleted only after the new items are written, so a failure partway keeps it for the next
        // run.
        var oldContacts = _repositoryStorageService.GetItemOrCreate<List<SaveContactModel>>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/contacts.json");
        // An empty old list still creates the folder and writes no contacts before the old item is
        // deleted.
        if (oldContacts != null)
        {
            _repositoryStorageService.CreateFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts");
            foreach (var contact in oldContacts)
            {
                _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts/{contact.Id}.json", contact);
            }
        }
        _repositoryStorageService.DeleteItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/contacts.json");
    }

    /// <summary>
    /// The name checked here must match the one built in SetContact, RemoveCustomField and
    /// DeleteContact; if either side changes, OnContactsUpdated stops firing. The args value is
    /// ignored.
    /// </summary>
    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string? args)
    {
        if (eventName == nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnContactsUpdated))
        {
            OnContactsUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Removes both the per-contact folder and the older single-list item, so neither layout is
    /// left behind.
    /// </summary>
    public void DeleteDatabase()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        _repositoryStorageService.DeleteFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts");
        _repositoryStorageService.DeleteItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/contacts.json");
    }

    public List<SaveContactModel> GetContacts()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        return _repositoryStorageService.GetItems<SaveContactModel>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts");
    }

    public List<ContributionContactUser> GetContributionContacts()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        // The name and email checks run on the converted ContributionContactUser, after the role
        // filter; an approver with email "not-an-email" is dropped by IsValidEmail. The list is
        // sorted by name.
        return GetContacts().Where(x => x.DataCollectionContact.IsContributor || x.DataCollectionContact.IsApprover).Select(x => new ContributionContactUser(x)).Where(x => !string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(x.Email) && Utility.IsValidEmail(x.Email)).OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Callers that write many contacts pass raiseEvent false and publish one event at the end, as
    /// RemoveCustomField does.
    /// </summary>
    public void SetContact(SaveContactModel contact, bool raiseEvent = true)
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        using var _ = _auditService.SetObjectContext(ObjectCategoryEnum.Contact, "Contact", contact.Name);
        _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts/{contact.Id}.json", contact);
        if (raiseEvent)
        {
            _customerEventService.InvokeEvent(nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnContactsUpdated));
        }
    }

    /// <summary>
    /// Every contact is written back, whether or not it had the field, each under its own audit
    /// context; for three contacts that is three writes and one event.
    /// </summary>
    public void RemoveCustomField(string customField)
    {
        foreach (var contact in GetContacts())
        {
            contact.CustomFields.Remove(customField);
            SetContact(contact, false);
        }
        _customerEventService.InvokeEvent(nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnContactsUpdated));
    }

    /// <summary>
    /// All contacts are loaded to find this one, and its name is needed for the audit context; an
    /// unknown id throws before anything is deleted.
    /// </summary>
    public void DeleteContact(string id)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new()
        {
            { nameof(id), id }
        });
        var contact = GetContacts().FirstOrDefault(x => x.Id == id)
            ?? throw new Exception("There are no contact with id'" + id + "'.");
        using var _ = _auditService.SetObjectContext(ObjectCategoryEnum.Contact, "Contact", contact.Name);
        _repositoryStorageService.DeleteItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Contacts/{contact.Id}.json");
        _customerEventService.InvokeEvent(nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnContactsUpdated));
    }

    /// <summary>
    /// Without this the event service keeps a reference to this instance and keeps calling its
    /// handler.
    /// </summary>
    public void Dispose()
    {
        ContextualLoggerUtils.LogDisposal(_logger, this);
        _customerEventService.OnInvokeEvent -= OnCustomerEventServiceOnOnInvokeEvent;
    }
}
