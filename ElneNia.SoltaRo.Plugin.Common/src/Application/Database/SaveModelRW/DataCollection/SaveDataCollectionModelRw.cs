/*
 * Saved data collection project, serialized with Newtonsoft.Json and linked to its parent through
 * ParentId. It bundles metadata, a distribution job, collection options and automation tasks. All
 * four are created on construction, so they start non-null, while Name, Etag and ParentId start
 * null.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

public class SaveDataCollectionModelRw : ISaveProjectModelRw
{
    [JsonProperty] public string ParentId { get; set; }
    [JsonProperty] public string Name { get; set; }
    [JsonProperty] public string Etag { get; set; }
    /// <summary>
    /// A new instance gets a generated Id, which a stored value overrides on load.
    /// </summary>
    [JsonProperty] public string Id { get; set; } = Utility.CreateId();
    [JsonProperty] public SerializableMetadataModel Metadata { get; set; } = new();
    [JsonProperty] public SaveJobModelRw DistributionJob { get; set; } = new();
    [JsonProperty] public SaveDataCollectionOptionsModel DataCollectionOptions { get; set; } = new();
    [JsonProperty] public List<SaveAutomationTaskModel> AutomationTasks { get; set; } = new(); }
