using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the model for a cube configuration, containing all relevant details
/// such as its dimensions, groups, journal entry suffixes, and related metadata.
/// </summary>
public class CubeModel : IProjectModel
{
    /// <summary>
    /// Child lists are rebuilt from the save model at construction, and their collection contents
    /// change only inside this class.
    /// </summary>
    private readonly SerializableMetadataModel _serializableMetadata;
    private readonly List<DimensionModel> _dimensions;
    private readonly List<GroupModel> _groups;
    private readonly List<JESuffixModel> _jeSuffixes;
    private readonly List<ICElimsHierarchyModel> _elimsHierarchies;
    private readonly object _lock = new();
    /// <summary>
    /// The semaphore is declared here but not used by any of the members of this class.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    /// <summary>
    /// Indicates whether the current user has read permissions
    /// for the specified cube model.
    /// </summary>
    [JsonIgnore]
    public bool UserCanRead { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether this object is enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// Gets or sets a value indicating whether ICElims functionality is enabled for the cube.
    public bool IsICElimsEnabled { get; set; }

    /// <summary>
    /// Gets the unique identifier for the cube model.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets the name of the cube model.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the ETag value for the cube model. The ETag is used for optimistic concurrency control to ensure data integrity. 
    /// It represents the version identifier of the model instance.
    /// </summary>
    public string Etag { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the parent entity for the cube model.
    /// </summary>
    public string? ParentId { get; set; }

    /// <summary>
    /// Gets a read-only collection of dimensions associated with the cube model.
    /// </summary>
    public IReadOnlyCollection<DimensionModel> Dimensions => _dimensions.AsReadOnly();

    /// <summary>
    /// Represents the collection of group models associated with the cube model.
    /// The `Groups` property provides a read-only view of the list of `GroupModel` instances
    /// used to categorize and organize entities within the context of a cube.
    /// </summary>
    public IReadOnlyCollection<GroupModel> Groups => _groups.AsReadOnly();

    /// <summary>
    /// Represents a collection of journal entry suffix models associated with the cube.
    /// </summary>
    /// <remarks>
    /// The `JESuffixes` property provides a read-only view of the `JESuffixModel` instances,
    /// which encapsulate details such as suffix counters and their associated configurations
    /// within the context of a cube.
    /// </remarks>
    public IReadOnlyCollection<JESuffixModel> JESuffixes => _jeSuffixes.AsReadOnly();

    /// <summary>
    /// Represents a collection of intercompany elimination hierarchy models associated with the cube.
    /// </summary>
    public IReadOnlyCollection<ICElimsHierarchyModel> ElimsHierarchies => _elimsHierarchies.AsReadOnly();

    /// <summary>
    /// Represents a model for managing the configuration, structure, and metadata of a cube within a data system.
    /// </summary>
    public CubeModel(ISaveProjectModel saveProjectModel)
    {
        // Any ISaveProjectModel that is not a SaveCubeModel is rejected with ArgumentException.
        if (saveProjectModel is not SaveCubeModel saveCubeModel) throw new ArgumentException("saveCubeModel must be of type SaveCubeModel");

        Id = saveCubeModel.Id;
        Name = saveCubeModel.Name;
        IsEnabled = saveCubeModel.IsEnabled;
        IsICElimsEnabled = saveCubeModel.IsICElimsEnabled;

        // Each child save model is wrapped in its own model object; a null Dimensions, Groups,
        // JESuffixes or ElimsHierarchies list in the save model is not guarded against here.
        _dimensions = saveCubeModel.Dimensions.Select(x => new DimensionModel(x)).ToList();
        _groups = saveCubeModel.Groups.Select(x => new GroupModel(x)).ToList();
        _jeSuffixes = saveCubeModel.JESuffixes.Select(x => new JESuffixModel(x)).ToList();

        _elimsHierarchies = saveCubeModel.ElimsHierarchies.Select(x => new ICElimsHierarchyModel(x)).ToList();

        _serializableMetadata = saveCubeModel.Metadata.Clone();
        Etag = saveCubeModel.Etag;
    }

    /// <summary>
    /// Reloads the initial state of the cube model.
    /// </summary>
    public void ReloadInitialState(IProjectModel projectModel)
    {
        // Only the scalar fields and Etag are restored; dimensions, groups, suffixes, hierarchies
        // and metadata are left as they are.
        if (projectModel is not CubeModel cubeModel) throw new ArgumentException("IProjectModel must be of type CubeModel");
        Id = cubeModel.Id;
        Name = cubeModel.Name;
        IsEnabled = cubeModel.IsEnabled;
        IsICElimsEnabled = cubeModel.IsICElimsEnabled;
        Etag = cubeModel.Etag;
    }

    /// <summary>
    /// Converts the current instance of <see cref="CubeModel"/> into its corresponding 
    /// <see cref="ISaveProjectModel"/> representation, encapsulating its state for 
    /// persistence or transmission purposes. The conversion ensures thread safety 
    /// during the operation.
    /// </summary>
    /// <returns>
    /// An <see cref="ISaveProjectModel"/> representation of the current instance,
    /// including its identifier, name, flags, dimensions, groups, JE suffixes,
    /// elims hierarchies, and serializable metadata.
    /// </returns>
    public ISaveProjectModel ToSaveModel()
    {
        // Each child's ToSaveModel takes that child's own lock, so the snapshot is consistent per
        // child but not across children.
        lock (_lock)
        {
            // Etag is copied into the save model, so a clone made through ToSaveModel keeps
            // the same Etag.
            return new SaveCubeModel
            {
                Id = Id,
                Name = Name,
                IsEnabled = IsEnabled,
                IsICElimsEnabled = IsICElimsEnabled,
                Dimensions = _dimensions.Select(x => x.ToSaveModel()).ToList(),
                Groups = _groups.Select(x => x.ToSaveModel()).ToList(),
                JESuffixes = _jeSuffixes.Select(x => x.ToSaveModel()).ToList(),
                ElimsHierarchies = _elimsHierarchies.Select(x => x.ToSaveModel()).ToList(),
                Metadata = _serializableMetadata.Clone(),
                Etag = Etag
            };
        }
    }

    /// <summary>
    /// Retrieves an instance of the specified metadata type from the serialized metadata
    /// associated with the current model. Ensures thread safety by locking the operation.
    /// </summary>
    /// <typeparam name="T">
    /// The type of metadata to retrieve. The type must implement <see cref="ISerializableType"/>
    /// and have a parameterless constructor.
    /// </typeparam>
    /// <returns>
    /// An instance of the specified metadata type, deserialized from the contained
    /// serializable metadata.
    /// </returns>
    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        lock (_lock)
        {
            return _serializableMetadata.GetMetadata<T>();
        }
    }

    /// <summary>
    /// Retrieves the serialized metadata associated with the current model.
    /// Ensures thread safety by locking the operation.
    /// </summary>
    /// <returns>
    /// The serialized metadata associated with the current model instance.
    /// </returns>
    public SerializableMetadataModel GetMetadata()
    {
        lock (_lock)
        {
            return _serializableMetadata;
        }
    }

    /// Returns the name of the cube model as a string representation.
    /// <returns>
    /// A string representing the name of the cube model.
    /// </returns>
    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Creates a deep copy of the current CubeModel object.
    /// The cloning process utilizes the save model representation to ensure a thorough,
    /// independent duplication of the instance.
    /// </summary>
    /// <returns>
    /// A new CubeModel instance that is an exact, but independent, copy of the current instance.
    /// </returns>
    public CubeModel Clone()
    {
        // The cast always succeeds because ToSaveModel always builds a SaveCubeModel.
        return new CubeModel((SaveCubeModel)ToSaveModel());
    }
}
