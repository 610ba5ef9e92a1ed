/*
 * Holds the saved form of a cube: its dimensions, groups, JESuffixes and ElimsHierarchies, plus
 * Id, Etag, Name, an enabled flag and metadata. IsICElimsEnabled starts false and IsEnabled starts
 * true. The class is both a project save model and a serializable type, and its serialized name is
 * the class name.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveCubeModel : ISaveProjectModel, ISerializableType
{
    public string SerializedName => nameof(SaveCubeModel);
    public bool IsICElimsEnabled { get; set; } = false;
    public List<SaveDimensionModel> Dimensions { get; set; } = new();

    public List<SaveGroupModel> Groups { get; set; } = new();

    public List<SaveJESuffixModel> JESuffixes { get; set; } = new();

    public List<SaveICElimsHierarchyModel> ElimsHierarchies { get; set; } = new();

    public string Id { get; set; }

    public string Etag { get; set; }

    public string Name { get; set; }

    public bool IsEnabled { get; set; } = true;
    public SerializableMetadataModel Metadata { get; set; } = new();
}
