/*
 * Holds a recipient's name, parameter list and distributor settings. Old data kept the file
 * folder, email address, Slack channel and SharePoint folder as flat properties; these are
 * upgraded into one DistributorMetadata bag per distributor. The upgrade runs from the
 * OnDeserialized callback or through RunUpgradeForTM1Storage.
 */
using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

public class SaveRecipientModel
{
    public string Name { get; set; }

    public List<SaveRecipientParameterModel> ParameterList { get; set; } = new();
    public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = new();

    //
    // Obsolete Properties
    // These are left in place to handle deserialization of old data
    // However they void all warnings because setting them upgrades the model.
    //
    #region Obsolete

    [Obsolete] public string SharepointFolder { get; set; }
    [Obsolete] public string FileFolder { get; set; }
    [Obsolete] public string EmailAddress { get; set; }
    [Obsolete] public string SlackChannel { get; set; }


    public void RunUpgradeForTM1Storage()
    {
        OnDeserializedMethod(default);
    }

    [OnDeserialized]
    void OnDeserializedMethod(StreamingContext context)
    {
        // Only an empty DistributorMetadata is filled, so repeated calls add nothing and existing
        // bags take precedence over the obsolete properties.
        if (!this.DistributorMetadata.Any())
        {
            // Each non-empty legacy value becomes its own bag with a single setting. The keys are
            // fixed strings, and the file folder is stored as FileLocation rather than under its
            // property name. Bags are added in file share, email, Slack, SharePoint order.
            if (!string.IsNullOrEmpty(FileFolder))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = FileShareDistributor.DistributorID,
                    Settings = new()
                    {
                        {"FileLocation", FileFolder }
                    }
                });
            }

            if (!string.IsNullOrEmpty(EmailAddress))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = EmailDistributor.DistributorID,
                    Settings = new()
                    {
                        {"EmailAddress", EmailAddress }
                    }
                });
            }

            if (!string.IsNullOrEmpty(SlackChannel))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = SlackDistributor.DistributorID,
                    Settings = new()
                    {
                        {"SlackChannel", SlackChannel}
                    }
                });
            }

            if (!string.IsNullOrEmpty(SharepointFolder))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = SharePointDistributor.DistributorID,
                    Settings = new()
                    {
                        {"SharepointFolder", SharepointFolder}
                    }
                });
            }
        }
    }

    /// <summary>
    /// Returns the named setting from the first bag with a matching Id, or an empty string when the
    /// bag, key or value is missing.
    /// </summary>
    [Obsolete] public string GetDistributorMetadataValue(string distributorId, string property)
    {
        var destination = DistributorMetadata.FirstOrDefault(x => x.Id == distributorId);

        return destination?.Settings.GetValueOrDefault(property, string.Empty) ?? string.Empty;
    }
    #endregion

    public override string ToString()
    {
        // For example, recipient A with two parameters and one bag gives "A - 2 Parameters, 1
        // Distribution Options " with a trailing space.
        return $"{Name} - {ParameterList.Count} Parameters, {DistributorMetadata.Count} Distribution Options ";
    }
}
