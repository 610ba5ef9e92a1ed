/*
 * Saved notification with a name, an enabled flag, a list of destination type names,
 * per-distributor property bags and a generated Id.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

public class SaveNotificationModel
{
    public SaveNotificationModel()
    {
    }

    public SaveNotificationModel(string name)
    {
        Name = name;
    }

    [JsonProperty] public string Name { get; set; }
    [JsonProperty] public bool Enabled { get; set; }
    [JsonProperty] public List<string> DestinationTypes { get; set; } = new();
    /// <summary>
    /// Holds one storage bag per entry, each with its own Id and settings dictionary.
    /// </summary>
    [JsonProperty] public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = [];
    [JsonProperty] public string Id { get; set; } = Utility.CreateId();
}
