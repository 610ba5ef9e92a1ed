using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the model for an intercompany elimination hierarchy's configuration, containing
/// the identifier, name of the elimination hierarchy,
/// and the display name used in lists or displays.
/// </summary>
public class ICElimsHierarchyModel
{
    /// <summary>
    /// The lock only serialises calls to ToSaveModel; the setters do not take it.
    /// </summary>
    private readonly object _lock = new();

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A new hierarchy uses its name as the display name until DisplayName is set separately.
    /// </summary>
    public ICElimsHierarchyModel(string name)
    {
        Id = Utility.CreateId();
        Name = name;
        DisplayName = name;
    }

    /// <summary>
    /// DisplayName is taken as saved and may differ from Name.
    /// </summary>
    public ICElimsHierarchyModel(SaveICElimsHierarchyModel model)
    {
        Id = model.Id;
        Name = model.Name;
        DisplayName = model.DisplayName;
        IsEnabled = model.IsEnabled;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }

    public SaveICElimsHierarchyModel ToSaveModel()
    {
        lock (_lock)
        {
            return new SaveICElimsHierarchyModel
            {
                Id = Id,
                Name = Name,
                IsEnabled = IsEnabled,
                DisplayName = DisplayName
            };
        }
    }
}
