using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Maps a contact field to a value (which may hold variables) to pick a burst set's contact.
  /// </summary>
  public class JobContactMappingMetadata : ISerializableType
  {
    public string SerializedName => "JobContactMappingMetadata";
    public bool EnableContactMapping { get; set; }
    public string? ContactMappingField { get; set; }
    public string? ContactMappingValue { get; set; }
  }
}
