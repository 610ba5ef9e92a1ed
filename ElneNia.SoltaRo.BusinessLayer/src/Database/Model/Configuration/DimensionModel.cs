using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the configuration model for a specific dimension.
/// </summary>
public class DimensionModel
{
    /// <summary>
    /// Cloned from the save model or newly created; ToSaveModel hands out clones while GetMetadata
    /// returns this live instance.
    /// </summary>
    private readonly SerializableMetadataModel _serializableMetadata;
    private readonly object _lock = new();

    /// <summary>
    /// Represents a dimension within the configuration model, typically corresponding to a specific
    /// categorical aspect or summarized view used within a cube. A dimension may be associated with
    /// a specific journal entry type, contain unique identifiers, and manage its own metadata.
    /// </summary>
    public DimensionModel(string name, int cubeOrder, DimensionJournalEntryType type)
    {
        // A new dimension gets a fresh identifier and starts with DisplayOrder equal to CubeOrder;
        // the two can diverge later, for example CubeOrder 3 with DisplayOrder 1 after reordering
        // in the UI.
        Id = Utility.CreateId();
        Name = name;
        CubeOrder = cubeOrder;
        DisplayOrder = cubeOrder;
        JEType = type;
        _serializableMetadata = new SerializableMetadataModel();
    }

    /// <summary>
    /// Represents the configuration model responsible for managing dimension-related metadata,
    /// including its identifier, name, order in a cube, and associated journal entry type.
    /// </summary>
    public DimensionModel(SaveDimensionModel model)
    {
        // DisplayOrder is taken as saved, not reset to CubeOrder, so a saved UI order survives a
        // reload.
        Id = model.Id;
        Name = model.Name;
        CubeOrder = model.CubeOrder;
        DisplayOrder = model.DisplayOrder;
        JEType = model.JEType;
        _serializableMetadata = model.Metadata.Clone();
    }

    /// <summary>
    /// Gets or sets the unique identifier for the dimension.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the name of the dimension.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the order of the dimension in the cube.
    /// </summary>
    public int CubeOrder { get; set; }

    /// <summary>
    /// Gets or sets the display order of the dimension, which determines the order in which the dimension
    /// is displayed within the user interface.
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Gets or sets the journal entry type associated with the dimension.
    /// </summary>
    /// <remarks>
    /// The <c>JEType</c> property is used to specify the type of journal entries that
    /// a dimension is associated with. This can stand for different types of data processing
    /// or categorization requirements within the system.
    /// </remarks>
    public DimensionJournalEntryType JEType { get; set; }

    /// Converts the current DimensionModel instance to a SaveDimensionModel.
    /// This method encapsulates the current properties of the DimensionModel,
    /// such as its ID, name, order, and metadata, into a serializable format
    /// suitable for storage or transmission.
    /// Uses a thread-safe locking mechanism to ensure consistency of the data
    /// being converted.
    /// <returns>
    /// A SaveDimensionModel instance containing the serialized representation
    /// of the current DimensionModel.
    /// </returns>
    public SaveDimensionModel ToSaveModel()
    {
        // The lock covers only this snapshot; the property setters do not take it.
        lock (_lock)
        {
            return new SaveDimensionModel
            {
                Id = Id,
                Name = Name,
                CubeOrder = CubeOrder,
                DisplayOrder = DisplayOrder,
                JEType = JEType,
                Metadata = _serializableMetadata.Clone()
            };
        }
    }

    /// <summary>
    /// Retrieves the metadata for the dimension and deserialize it into the specified type.
    /// </summary>
    /// <typeparam name="T">The target type to deserialize the metadata into. The type must implement <see cref="ISerializableType"/> and have a parameterless constructor.</typeparam>
    /// <returns>An instance of the specified type containing the deserialized metadata.</returns>
    public T GetMetadata<T>() where T : class, ISerializableType,  new()
    {
        // Unlike ToSaveModel, this read is not done under the lock.
        return _serializableMetadata.GetMetadata<T>();
    }

    /// <summary>
    /// Retrieves the metadata associated with the current instance,
    /// encapsulated within a <see cref="SerializableMetadataModel"/>.
    /// </summary>
    /// <returns>
    /// The <see cref="SerializableMetadataModel"/> that contains the metadata for the instance.
    /// </returns>
    public SerializableMetadataModel GetMetadata()
    {
        return _serializableMetadata;
    }

    /// <summary>
    /// Returns the name of the dimension.
    /// </summary>
    /// <returns>
    /// A string representation of the dimension's name.
    /// </returns>
    public override string ToString()
    {
        return Name;
    }
}
