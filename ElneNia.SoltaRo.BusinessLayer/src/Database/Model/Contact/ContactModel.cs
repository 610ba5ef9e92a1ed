using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;

/// <summary>
/// Represents a model for managing contact information, including metadata, tags, and custom fields.
/// Supports tracking changes to the model compared to its initial state.
/// </summary>
public class ContactModel
{
    /// <summary>
    /// Snapshot taken at the end of construction; HasChanges compares the current save model
    /// against it, so it is never null for instances built through the shown constructor.
    /// </summary>
    private readonly SaveContactModel? _initialModel;
    private readonly SerializableMetadataModel _serializableMetadata;

    private readonly PropertyStorage _distributorMetadata;

    /// <summary>
    /// Gets the distributor-specific metadata associated with the contact.
    /// </summary>
    /// <remarks>
    /// This property stores metadata that is specific to the distributor(s) associated with this contact.
    /// </remarks>
    public PropertyStorage DistributorMetadata => _distributorMetadata;

    /// <summary>
    /// Tags keep the order they were set in; SetTags drops exact duplicates, while HasTag matches
    /// ignoring case, so "VAT" and "vat" can both be stored yet both match either lookup.
    /// </summary>
    private readonly List<string> _tags;

    /// <summary>
    /// Represents a list of approvers associated with the contact.
    /// </summary>
    private readonly List<string> _approvers;

    /// <summary>
    /// Represents a collection of custom fields associated with the contact.
    /// </summary>
    /// <remarks>
    /// This field is a dictionary where the key is the name of the custom field
    /// and the value is its associated data. It is designed to store additional attributes
    /// that are not part of the core `ContactModel` properties.
    /// </remarks>
    private readonly Dictionary<string, string> _customFields;

    /// Retrieves the unique identifier for the contact model instance.
    /// The identifier remains immutable after its initial assignment.
    /// This property is read-only.
    public string Id { get; }

    /// <summary>
    /// Gets or sets the name associated with the contact model instance.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Determines whether the current model contains changes compared to its initial state.
    /// </summary>
    /// <remarks>
    /// This property evaluates if the initial model is null or if the current state of the model
    /// differs from its initial state by comparing the values of each property.
    /// </remarks>
    public bool HasChanges =>
        _initialModel == null || !_initialModel.ObjectMatches(ToSaveModel());

    /// <summary>
    /// Stores contact information specific to data collection activities.
    /// </summary>
    public DataCollectionContactInfo DataCollectionContact { get; set; } = new();
    
    /// <summary>
    /// Represents a model for managing and tracking changes in contact data.
    /// </summary>
    public ContactModel(SaveContactModel model)
    {
        // The initial snapshot must be taken last, after every field is filled, or HasChanges
        // would report changes on a freshly loaded contact.
        Id = model.Id;
        Name = model.Name;
        _distributorMetadata = new PropertyStorage(model.DistributorMetadata);

        // Metadata is cloned so that later edits through GetMetadata do not alter the saved model
        // this contact was built from.
        _serializableMetadata = model.Metadata.Clone();
        _tags = model.Tags?.ToList() ?? new List<string>();
        // DataCollectionContact is shared by reference with the save model; ToSaveModel hands out
        // a copy, so the initial snapshot keeps the loaded email, approver flags and approvers.
        DataCollectionContact = model.DataCollectionContact;
        // Custom fields are copied into a new dictionary; a null Tags or CustomFields in the save
        // model becomes an empty collection rather than an error.
        _customFields = model.CustomFields?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        _initialModel = ToSaveModel();
    }

    /// Retrieves a copy of the list containing the tags associated with the contact.
    /// <returns>
    /// A list of strings representing the tags assigned to the contact.
    /// </returns>
    public List<string> GetTags()
    {
        // Returns a copy, so callers must use SetTags to change the contact's tags.
        return _tags.ToList();
    }

    /// <summary>
    /// Sets the list of tags for the `ContactModel`. Existing tags are cleared and replaced with distinct tags from the provided list.
    /// </summary>
    /// <param name="tags">The list of tags to be assigned to the contact. Duplicate tags will be removed.</param>
    public void SetTags(List<string> tags)
    {
        _tags.Clear();
        // Distinct uses the default case-sensitive string comparison, so ["A", "a", "A"] is stored
        // as ["A", "a"].
        _tags.AddRange(tags.Distinct());
    }

    /// <summary>
    /// Retrieves the email associated with the data collection contact.
    /// </summary>
    /// <returns>
    /// The email address of the data collection contact.
    /// </returns>
    public string GetEmail()
    {
        return DataCollectionContact.Email;
    }

    /// <summary>
    /// Sets the email address for the current contact.
    /// </summary>
    /// <param name="value">The email address to be assigned to the contact.</param>
    public void SetEmail(string value)
    {
        DataCollectionContact.Email = value;
    }

    /// <summary>
    /// Gets a value indicating whether the current contact is marked as an approver in the data collection context.
    /// </summary>
    public bool GetIsApprover()
    {
        return DataCollectionContact.IsApprover;
    }

    /// <summary>
    /// Sets the approver status for the current contact.
    /// </summary>
    /// <param name="value">Indicates whether the contact is an approver. True if the contact is an approver; otherwise, false.</param>
    public void SetApprover(bool value)
    {
        DataCollectionContact.IsApprover = value;
    }

    /// <summary>
    /// Retrieves the contributor status of the contact associated with this data collection instance.
    /// </summary>
    /// <returns>True if the contact is a contributor; otherwise, false.</returns>
    public bool GetIsContributor()
    {
        return DataCollectionContact.IsContributor;
    }

    /// <summary>
    /// Sets the contributor status of the contact within the data collection.
    /// </summary>
    /// <param name="value">A boolean value indicating whether the contact is marked as a contributor.</param>
    public void SetContributor(bool value)
    {
        DataCollectionContact.IsContributor = value;
    }

    /// <summary>
    /// Retrieves the list of approvers associated with the data collection contact.
    /// </summary>
    /// <returns>A list of strings representing the identifiers or names of the approvers.</returns>
    public List<string> GetApprovers()
    {
        // Returns the live list, not a copy; changes made by the caller alter the contact
        // directly.
        return DataCollectionContact.Approvers;
    }

    /// <summary>
    /// Sets the list of approvers for the current contact model by replacing the existing approval list.
    /// </summary>
    /// <param name="approvers">A list of strings, each representing the email address of an approver to be assigned to the contact.</param>
    public void SetApprovers(List<string> approvers)
    {
        // Takes a distinct copy before clearing, so the list returned by GetApprovers may be passed in.
        var distinctApprovers = approvers.Distinct().ToList();
        DataCollectionContact.Approvers.Clear();
        DataCollectionContact.Approvers.AddRange(distinctApprovers);
    }

    /// <summary>
    /// Determines if the specified tag exists within the contact's tag list.
    /// </summary>
    /// <param name="tag">The tag to search for within the contact.</param>
    /// <returns>True if the tag exists in the contact; otherwise, false.</returns>
    public bool HasTag(string tag)
    {
        return _tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retrieves a list of custom field names that have non-empty values.
    /// </summary>
    /// <returns>
    /// A list of strings representing the names of the custom fields with non-empty values.
    /// </returns>
    public List<string> GetCustomFieldNames()
    {
        // A field set to an empty string counts as absent here and is dropped by ToSaveModel, so
        // setting "" is how a field is removed.
        return _customFields.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Key).ToList();
    }

    /// <summary>
    /// Retrieves the value of a custom field based on its name.
    /// </summary>
    /// <param name="name">The name of the custom field to retrieve.</param>
    /// <returns>
    /// The value associated with the specified custom field name. Returns an empty string if the field does not exist.
    /// </returns>
    public string GetCustomField(string name)
    {
        // A missing field and a field set to an empty string both read back as an empty string.
        return _customFields.GetValueOrDefault(name, string.Empty);
    }

    /// <summary>
    /// Sets the value of a custom field identified by the given name.
    /// </summary>
    /// <param name="name">The name of the custom field to set.</param>
    /// <param name="value">The value to be assigned to the specified custom field.</param>
    public void SetCustomField(string name, string value)
    {
        _customFields[name] = value;
    }
    
    /// <summary>
    /// Sets a value for a specific field associated with a distributor in the contact model.
    /// </summary>
    /// <param name="distributor">The name of the distributor whose field value is being set.</param>
    /// <param name="field">The name of the field to update for the specified distributor.</param>
    /// <param name="value">The value to assign to the specified field of the distributor.</param>
    public void SetDistroValue(string distributor, string field, string value)
    {
        // GetStorageBag is called per distributor name, so each distributor keeps its own set of
        // field values.
        DistributorMetadata.GetStorageBag(distributor).SetProperty(field, value);
    }

    /// <summary>
    /// Retrieves the value of a specific distro field associated with the given distributor name.
    /// </summary>
    /// <param name="distributor">The name of the distributor whose field value is to be retrieved.</param>
    /// <param name="field">The name of the field for which the value is required.</param>
    /// <returns>The value of the specified field for the specified distributor, or an empty string if the field is not found.</returns>
    public string GetDistroValue(string distributor, string field)
    {
        var bag = DistributorMetadata.GetStorageBag(distributor);
        return bag.GetProperty(field, string.Empty);
    }

    /// <summary>
    /// Converts the current <see cref="ContactModel"/> object to its corresponding <see cref="SaveContactModel"/> representation.
    /// </summary>
    /// <returns>
    /// An instance of <see cref="SaveContactModel"/> containing all relevant data from the current contact instance.
    /// </returns>
    public SaveContactModel ToSaveModel()
    {
        // Empty custom fields are filtered out, so a field cleared to "" and one never set save
        // identically and do not register as a change.
        return new SaveContactModel
        {
            Id = Id,
            Name = Name,
            Metadata = _serializableMetadata.Clone(),
            CustomFields = _customFields.Where(x => !string.IsNullOrEmpty(x.Value)).ToDictionary(x => x.Key, x => x.Value),
            DistributorMetadata = _distributorMetadata.GetSaveModel(),
            Tags = _tags.ToList(),
            DataCollectionContact = new DataCollectionContactInfo
            {
                IsApprover = DataCollectionContact.IsApprover,
                IsContributor = DataCollectionContact.IsContributor,
                Approvers = DataCollectionContact.Approvers?.ToList(),
                Email = DataCollectionContact.Email
            }
        };
    }

    /// <summary>
    /// Retrieves the metadata of the specified type associated with the contact model.
    /// </summary>
    /// <typeparam name="T">
    /// The metadata type to retrieve. It must be a class implementing the
    /// <see cref="ISerializableType"/> interface and have a parameterless constructor.
    /// </typeparam>
    /// <returns>
    /// The metadata of type <typeparamref name="T"/> associated with the contact model.
    /// </returns>
    public T GetMetadata<T>() where T : class, ISerializableType,  new()
    {
        return _serializableMetadata.GetMetadata<T>();
    }
    
    /// <summary>
    /// Retrieves the serializable metadata associated with the contact model.
    /// </summary>
    /// <returns>
    /// A <see cref="SerializableMetadataModel"/> instance containing the serialized metadata for the contact model.
    /// </returns>
    public SerializableMetadataModel GetMetadata()
    {
        return _serializableMetadata;
    }

    /// <summary>
    /// Returns Name, which may be null if the save model had none.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
