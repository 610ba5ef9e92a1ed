/*
 * Saved form of one cube dimension: identity, name, its JEType, metadata and two orderings.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveDimensionModel
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// CubeOrder and DisplayOrder are separate values, so a dimension's place in the cube can
    /// differ from its display position.
    /// </summary>
    public int CubeOrder { get; set; }
    public int DisplayOrder { get; set; }

    public DimensionJournalEntryType JEType { get; set; }

    public SerializableMetadataModel Metadata { get; set; } = new();
}
