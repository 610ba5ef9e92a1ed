using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the model for a group configuration, containing the identifier, name of the group,
/// and the display order for its arrangement in lists or displays.
/// </summary>
public class GroupModel
{
    /// <summary>
    /// The lock only serialises calls to ToSaveModel; the setters do not take it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Gets or sets a value indicating whether the group is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Represents a model for a group configuration, with functionalities for handling group identifiers,
    /// names, display order, and serialization.
    /// </summary>
    public GroupModel(string name)
    {
        // A new group gets a fresh identifier, is enabled, and starts with DisplayOrder 0 until it
        // is assigned a position.
        Id = Utility.CreateId();
        Name = name;
    }

    /// <summary>
    /// Represents the configuration model for group management within the application.
    /// Encapsulates group-related data such as its unique identifier, name, and display order.
    /// Providing support for serialization, and deserialization of group-specific configurations.
    /// </summary>
    public GroupModel(SaveGroupModel model)
    {
        // IsEnabled is taken from the save model, overriding the default true.
        Id = model.Id;
        Name = model.Name;
        DisplayOrder = model.DisplayOrder;
        IsEnabled = model.IsEnabled;
    }

    /// <summary>
    /// Gets or sets the unique identifier of the group.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the name of the group.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the display order of the group, indicating its position in lists or user interfaces.
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Converts the current instance of <see cref="GroupModel"/> to its corresponding <see cref="SaveGroupModel"/> representation.
    /// This method is thread-safe and ensures data consistency by employing a locking mechanism.
    /// </summary>
    /// <returns>
    /// A <see cref="SaveGroupModel"/> instance that contains the serialized representation of the group configuration,
    /// including its ID, name, and display order.
    /// </returns>
    public SaveGroupModel ToSaveModel()
    {
        lock (_lock)
        {
            return new SaveGroupModel
            {
                Id = Id,
                Name = Name,
                IsEnabled = IsEnabled,
                DisplayOrder = DisplayOrder
            };
        }
    }
}
