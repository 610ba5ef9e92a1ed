/*
 * Wraps one contact for the address book so that every edit is saved right away. Each setter
 * changes the model, then calls Save. Save hands the whole model to the contact service and then
 * records an update activity under the contact's current name. Access rules are read from the
 * contact's adaptive metadata as a fresh list, changed, and written back whole. ReloadModel swaps
 * the wrapped model without saving it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;

namespace ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;

/// <summary>
/// The contact that the address book edits. Each change is saved through the contact service at
/// once (the address book has no save button) and recorded as the user's activity.
/// </summary>
public class ContactViewModel
{
    private readonly IContactService _contactService;
    private readonly IAuditCustomerUserSessionActivityService _userSessionActivity;
    /// <summary>
    /// Not readonly because ReloadModel replaces it; later edits and saves use the new instance.
    /// </summary>
    private ContactModel _model;

    public ContactViewModel(ContactModel model, IContactService contactService,
        IAuditCustomerUserSessionActivityService userSessionActivity)
    {
        _model = model;
        _contactService = contactService;
        _userSessionActivity = userSessionActivity;
    }

    public string Id => _model.Id;

    public string Name
    {
        get => _model.Name;
        set
        {
            _model.Name = value;
            // Setters cannot await, so Save's task is dropped here. SaveContact itself has already
            // run by the time the setter returns.
            Save();
        }
    }

    public string Email
    {
        get => _model.GetEmail();
        set
        {
            _model.SetEmail(value);
            Save();
        }
    }

    public bool IsContributor
    {
        get => _model.GetIsContributor();
        set
        {
            _model.SetContributor(value);
            Save();
        }
    }

    public bool IsApprover
    {
        get => _model.GetIsApprover();
        set
        {
            _model.SetApprover(value);
            Save();
        }
    }

    public List<string> Tags
    {
        get => _model.GetTags();
        set
        {
            // Null is stored as an empty list, so GetTags later sees a list rather than null.
            _model.SetTags(value ?? new List<string>());
            Save();
        }
    }

    /// <summary>
    /// Takes the contact as the repository now holds it.
    /// </summary>
    public void ReloadModel(ContactModel model) => _model = model;

    public string GetDistroValue(string distributor, string field) => _model.GetDistroValue(distributor, field);

    public Task SetDistroValue(string distributor, string field, string value)
    {
        _model.SetDistroValue(distributor, field, value);
        return Save();
    }

    public string GetCustomField(string name) => _model.GetCustomField(name);

    public void SetCustomField(string name, string value)
    {
        // As in the setters, the returned task is not awaited.
        _model.SetCustomField(name, value);
        Save();
    }

    /// <summary>
    /// The field goes from every contact, as the address book warns.
    /// </summary>
    public void RemoveCustomField(string name)
    {
        // This goes straight to the service for all contacts. This model is neither changed nor
        // saved here, and no activity is recorded.
        _contactService.RemoveCustomField(name);
    }

    public List<SaveAdaptiveAccessRule> GetAccessRules() =>
        _model.GetMetadata<ContactAdaptiveMetadata>().AccessRules?.ToList() ?? new List<SaveAdaptiveAccessRule>();

    public Task AddAccessRule(string dimension)
    {
        var rules = GetAccessRules();
        // The dimension is not checked for duplicates, so adding one twice gives two rules.
        // UpdateAccessRule then replaces only the first of them, and DeleteAccessRule removes
        // both.
        rules.Add(new SaveAdaptiveAccessRule { Dimension = dimension });
        return SetAccessRules(rules);
    }

    /// <summary>
    /// The rule replaces the contact's rule for the same dimension.
    /// </summary>
    public Task UpdateAccessRule(SaveAdaptiveAccessRule accessRule)
    {
        var rules = GetAccessRules();
        // Dimensions are compared with ordinal, case-sensitive equality.
        var index = rules.FindIndex(x => x.Dimension == accessRule.Dimension);
        if (index >= 0)
            rules[index] = accessRule;
        else
            rules.Add(accessRule);
        return SetAccessRules(rules);
    }

    public Task DeleteAccessRule(string dimension)
    {
        var rules = GetAccessRules();
        rules.RemoveAll(x => x.Dimension == dimension);
        return SetAccessRules(rules);
    }

    private Task SetAccessRules(List<SaveAdaptiveAccessRule> rules)
    {
        // The new list replaces the old one entirely.
        _model.GetMetadata<ContactAdaptiveMetadata>().AccessRules = rules;
        return Save();
    }

    private Task Save()
    {
        // The contact is saved before the activity is recorded, and Name is read after the save,
        // so the record shows the saved name.
        _contactService.SaveContact(_model);
        return _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.ConfigureContacts,
            AuditUserSessionTypeEnum.Update, $"{Name}", $"The contact '{Name}' was updated");
    }
}
