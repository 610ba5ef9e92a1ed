/*
 * A saved record of one job run. Json.NET serializes the entry path, job result, job model and
 * contact. The runtime model, distribution history and preview outline are ignored by JSON, so
 * they hold data only on instances built with the full constructor. JobStepStatus is rebuilt from
 * JobResult both in that constructor and after deserialization.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    public class RuntimeJobHistory
    {
        /// <summary>
        /// With this constructor the runtime model and history stay null and the preview outline
        /// stays empty.
        /// </summary>
        public RuntimeJobHistory()
        {
        }

        public RuntimeJobHistory(string entryPath, RuntimeJobV5 runtimeJobModel, SaveRuntimeJobResult saveRuntimeJobEntry,
            List<DistributionLogEntry> distributionHistoryEntries, List<BookmarkOutline> previewOutline)
        {
            JobModelRw = runtimeJobModel.SaveJobModelRw;
            Contact = runtimeJobModel.SaveContactModel;
            EntryBasePath = entryPath;
            RuntimeJobModel = runtimeJobModel;
            JobResult = saveRuntimeJobEntry;
            DistributionHistory = distributionHistoryEntries;
            PreviewOutline = previewOutline;
            // saveRuntimeJobEntry must not be null, because the step status is built from its
            // names.
            JobStepStatus = new JobStepStatus(JobResult.UniqueName, JobResult.NameForLogging);
        }

        [JsonIgnore]
        public RuntimeJobV5 RuntimeJobModel { get; }

        [JsonIgnore]
        public List<DistributionLogEntry> DistributionHistory { get; }

        [JsonIgnore]
        public List<BookmarkOutline> PreviewOutline { get; set; } = new();

        /// <summary>
        /// The private setters are marked JsonProperty so that Json.NET can still set them when
        /// loading.
        /// </summary>
        [JsonProperty]
        public string EntryBasePath { get; private set; }

        [JsonProperty]
        public SaveRuntimeJobResult JobResult { get; private set; }

        [JsonProperty]
        public SaveJobModelRw JobModelRw { get; private set; }

        [JsonProperty]
        public SaveContactModel Contact { get; private set; }

        public JobStepStatus JobStepStatus { get; set; }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // Any value read for JobStepStatus is replaced here. This needs JobResult to be
            // present in the saved data.
            JobStepStatus = new JobStepStatus(JobResult.UniqueName, JobResult.NameForLogging);
        }
    }
}
