/*
 * Saved contact with id, name, tags, data collection role info, per-distributor property bags,
 * metadata and free-form custom fields.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveContactModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Tags has no initializer, unlike the other collections here, so it is null until set.
    /// </summary>
    public List<string> Tags { get; set; }

    /// <summary>
    /// Shows the contact by Name, so an unnamed contact yields null.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    public DataCollectionContactInfo DataCollectionContact { get; set; } = new DataCollectionContactInfo();
    public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = new List<SavePropertyStorageBag>();
    public SerializableMetadataModel Metadata { get; set; } = new();
    public Dictionary<string, string> CustomFields { get; set; } = new();
}
