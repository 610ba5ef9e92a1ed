/*
 * Holds the saved settings of one job step. It also converts the flat, obsolete email, Slack,
 * file-path and SharePoint properties of old save data into DistributorMetadata bags, each keyed
 * by its distributor's DistributorID. The conversion runs after deserialization through the
 * OnDeserialized callback, or on demand through RunUpgradeForTM1Storage.
 * GetDistributorMetadataValue then reads the converted settings back by distributor Id and
 * property name.
 */
using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

public class SaveJobStepModel
{
    public List<string> DestinationTypes { get; set; } = new();
    public string OutputFileName { get; set; } = string.Empty;
    public JobStepOutputFileType OutputFileType { get; set; } = default;
    /// <summary>
    /// Unlike the other flags, DoNotPaginate starts as true, so a step built without setting it
    /// does not paginate.
    /// </summary>
    public bool DoNotPaginate { get; set; } = true;
    public bool SplitFiles { get; set; } = default;
    public List<string> RecipientsList { get; set; } = new();
    public List<string> AdditionalFiles { get; set; } = new();
    public List<SaveJobParameterModel> Parameters { get; set; } = new();
    public List<string> Reports { get; set; } = new();
    public string PowerPointTemplateFile { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool ZipOutput { get; set; } = false;
    public string ZipFileOutputExclusion { get; set; }
    public bool DiscardFiles { get; set; } = false;
    public bool ReplaceAllFormulas { get; set; } = false;
    public bool ReplaceTM1Formulas { get; set; } = false;
    public bool ReplaceTM1FormulasKeepDBS { get; set; } = false;
    public bool Coverpage { get; set; } = false;
    public bool WorksheetOrderingEnabled { get; set; } = false;

    // Distribution Metadata

    public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = new();

    /// <summary>
    /// Lets a caller run the conversion explicitly; passing a default StreamingContext is harmless
    /// because the callback never reads it.
    /// </summary>
    public void RunUpgradeForTM1Storage()
    {
        OnDeserializedMethod(default);
    }

    [OnDeserialized]
    void OnDeserializedMethod(StreamingContext context)
    {
        // The whole conversion is guarded by an empty list, so a second call adds no duplicates,
        // and once any bag exists the obsolete properties are ignored.
        if (!DistributorMetadata.Any())
        {
            // One email bag is made if any of the seven email fields is non-empty, and it stores
            // all seven under their property names. For example, setting only EmailTo gives one
            // bag whose other six entries hold null or empty values, and
            // GetDistributorMetadataValue returns those as empty strings.
            if (!string.IsNullOrEmpty(EmailSubject) || !string.IsNullOrEmpty(EmailPriority) || !string.IsNullOrEmpty(EmailMessage) || !string.IsNullOrEmpty(EmailFrom) || !string.IsNullOrEmpty(EmailTo) || !string.IsNullOrEmpty(EmailCC) || !string.IsNullOrEmpty(EmailBCC))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = EmailDistributor.DistributorID,
                    Settings = new()
                    {
                        { nameof(EmailSubject), EmailSubject },
                        { nameof(EmailPriority), EmailPriority },
                        { nameof(EmailMessage), EmailMessage },
                        { nameof(EmailFrom), EmailFrom },
                        { nameof(EmailTo), EmailTo },
                        { nameof(EmailCC), EmailCC },
                        { nameof(EmailBCC), EmailBCC },
                    }
                });
            }

            // Slack needs either the message or the channel, and both are stored.
            if (!string.IsNullOrEmpty(SlackMessage) || !string.IsNullOrEmpty(SlackChannel))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = SlackDistributor.DistributorID,
                    Settings = new()
                    {
                        { nameof(SlackMessage), SlackMessage     },
                        { nameof(SlackChannel), SlackChannel },
                    }
                });
            }

            // File share and SharePoint each carry one path, stored under that property's own
            // name; bags come out in email, Slack, file share, SharePoint order.
            if (!string.IsNullOrEmpty(OutputFilePath))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = FileShareDistributor.DistributorID,
                    Settings = new()
                    {
                        { nameof(OutputFilePath), OutputFilePath },
                    }
                });
            }

            if (!string.IsNullOrEmpty(SharePointFilePath))
            {
                DistributorMetadata.Add(new SavePropertyStorageBag()
                {
                    Id = SharePointDistributor.DistributorID,
                    Settings = new()
                    {
                        { nameof(SharePointFilePath), SharePointFilePath },
                    }
                });
            }
        }
    }

    //
    // Obsolete Properties
    // These are left in place to handle deserialization of old data
    // However they void all warnings because setting them upgrades the model.
    //
    #region Obsolete

#pragma warning disable CS0612, CS0618

    [Obsolete] public JobStepDestinationType DestinationType { get; set; } = default;

    /// <summary>
    /// Returns the named setting from the first bag with a matching Id, or an empty string when the
    /// bag, the key or its value is missing.
    /// </summary>
    [Obsolete] public string GetDistributorMetadataValue(string distributorId, string property)
    {
        var destination = DistributorMetadata.FirstOrDefault(x => x.Id == distributorId);

        return destination?.Settings.GetValueOrDefault(property, string.Empty) ?? string.Empty;
    }

    /// <summary>
    /// These flat properties are only read by the conversion above; nothing in this class clears
    /// them after it runs.
    /// </summary>
    [Obsolete] public string OutputFilePath { get; set; }
    [Obsolete] public string EmailSubject { get; set; }
    [Obsolete] public string EmailPriority { get; set; }
    [Obsolete] public string EmailMessage { get; set; }
    [Obsolete] public string EmailFrom { get; set; }
    [Obsolete] public string EmailTo { get; set; }
    [Obsolete] public string EmailCC { get; set; }
    [Obsolete] public string EmailBCC { get; set; }
    [Obsolete] public string SharePointFilePath { get; set; }
    [Obsolete] public string SlackChannel { get; set; }
    [Obsolete] public string SlackMessage { get; set; }
#pragma warning restore CS0612, CS0618

    #endregion

    /// <summary>
    /// Used in the wpf version for the display in the grid
    /// </summary>
    public override string ToString()
    {
        // A null Name shows as an empty string.
        return this.Name ?? "";
    }
}
