/*
 * Saved worksheet of a report, linked back through ReportId. It holds a code name, a unique id, a
 * display name, included and hidden flags, mapped parameters and metadata.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveWorksheetModel
{
    public string ReportId { get; set; }    
    public string Id { get; set; }
    public string CodeName { get; set; }
    public string WorksheetUniqueId { get; set; }
    public string Name { get; set; }
    public bool Included { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// Neither this list nor Metadata has an initializer, so both are null unless set.
    /// </summary>
    public List<SaveWorksheetParameterModel> MappedParameters { get; set; }
    public SerializableMetadataModel Metadata { get; set; }
}
