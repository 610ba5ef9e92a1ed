/*
 * Saved job. It holds the reports and worksheets it uses, its parameters, the output file name and
 * type, a PowerPoint template, destination types, per-distributor property bags and burst
 * settings. Burst mode defaults to Static. Burst sets belong in Metadata under
 * JobBurstStaticMetadata. A deserialization hook moves any entries found in the obsolete BurstSets
 * list into that metadata.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Extensions;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveJobModelRw : ISaveProjectModelRw
{
    public string Id { get; set; }
    public string ParentId { get; set; }
    public string Name { get; set; }

    public string OutputFileName { get; set; }

    public SourceFileDescriptor PowerPointTemplateFile { get; set; }

    public JobStepOutputFileType OutputFileType { get; set; }

    public string Etag { get; set; }

    /// <summary>
    /// Runs after deserialization. When the stored data had entries in the obsolete BurstSets list,
    /// they replace the BurstSets held in JobBurstStaticMetadata, and the list is reset to empty. A
    /// later save therefore writes them only under metadata. With an empty list, the metadata is
    /// left untouched.
    /// </summary>
    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
        if (BurstSets.Any())
        {
            Metadata.GetMetadata<JobBurstStaticMetadata>().BurstSets = BurstSets;
            BurstSets = new();
        }
    }

    public BurstModeOptionEnum BurstMode { get; set; } = BurstModeOptionEnum.Static;
    public List<SaveReportModel> Reports { get; set; } = new();
    public SerializableMetadataModel Metadata { get; set; } = new();
    public List<string> Worksheets { get; set; } = new();
    public List<string> DestinationTypes { get; set; } = new();
    public List<SaveJobParameterModel> Parameters { get; set; } = new();
    [Obsolete]
    public List<SaveBurstSetModel> BurstSets { get; set; } = new();
    public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = new List<SavePropertyStorageBag>();
}
