/*
 * A report within a job: its name, source file and worksheets are written to JSON. Its State is
 * JsonIgnore and replaced by a fresh RuntimeReportState by the main constructor and after
 * deserialization. Cleanup clears the report's stream, then each worksheet's sheet reference.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeReportV5
{
    public RuntimeReportV5(string uniqueName, List<RuntimeWorksheetV5> worksheets)
    {
        UniqueName = uniqueName;
        Worksheets = worksheets;
        State = new RuntimeReportState();
    }

    public RuntimeReportV5() { }

    [JsonProperty]
    public string UniqueName { get; private set; }

    [JsonProperty]
    public string Name { get; set; }

    [JsonProperty]
    public SourceFileDescriptor ReportFile { get; set; }

    [JsonProperty]
    public List<RuntimeWorksheetV5> Worksheets { get; private set; } = [];

    [JsonIgnore]
    public RuntimeReportState State { get; private set; } = new();

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
        // Gives a deserialized report empty run state, so results from an earlier run are never
        // restored.
        State = new RuntimeReportState();
    }

    public void CleanUpExecutionReferences()
    {
        State.CleanUpExecutionReferences();
        Worksheets.ForEach(x => x.CleanUpExecutionReferences());
    }
}
