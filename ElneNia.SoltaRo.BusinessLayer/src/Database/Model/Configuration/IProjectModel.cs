/*
 * Configuration project with id, name and etag that converts to its save model and exposes its
 * metadata either typed or raw.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

public interface IProjectModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Etag { get; set; }

    void ReloadInitialState(IProjectModel newItem);
    ISaveProjectModel ToSaveModel();

    /// <summary>
    /// The typed overload requires a class with a public parameterless constructor that implements
    /// ISerializableType.
    /// </summary>
    T GetMetadata<T>() where T : class, ISerializableType, new();
    SerializableMetadataModel GetMetadata();
}
