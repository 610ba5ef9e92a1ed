/*
 * A worksheet entry of a report, with its parameter values, default order, metadata and included
 * flag. State is not serialized. Both the constructor and deserialization rebuild it with
 * RuntimeIndexOrder reset to DefaultRuntimeIndexOrder, so reordering done by SetWorksheetOrder is
 * lost on a round trip.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeWorksheetV5
{
    public RuntimeWorksheetV5(List<RuntimeReportParameterV5> parameters, int runtimeIndexOrder)
    {
        Parameters = parameters;
        // The default order is kept separately, so State can always be restored to it.
        DefaultRuntimeIndexOrder = runtimeIndexOrder;
        State = new RuntimeWorksheetState
        {
            RuntimeIndexOrder = DefaultRuntimeIndexOrder
        };
    }

    public RuntimeWorksheetV5() { }

    [JsonProperty]
    public string SourceSheetName { get; set; }

    [JsonProperty]
    public List<RuntimeReportParameterV5> Parameters { get; private set; }

    [JsonProperty]
    public int DefaultRuntimeIndexOrder { get; private set; }

    [JsonProperty]
    public SerializableMetadataModel WorksheetMetadata { get; set; }

    [JsonProperty]
    public bool Included { get; set; }

    [JsonIgnore]
    public RuntimeWorksheetState State { get; private set; } = new();

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
        State = new RuntimeWorksheetState
        {
            RuntimeIndexOrder = DefaultRuntimeIndexOrder
        };
    }

    public void CleanUpExecutionReferences()
    {
        State.CleanUpExecutionReferences();
    }

    public bool HasMatchingParameters(List<RuntimeReportParameterV5> parameters)
    {
        // True when every given parameter has an entry here with the same name and value. An empty
        // list gives true, and extra parameters on this sheet are ignored.
        return parameters.All(parameter =>
            Parameters.Any(x => x.Name == parameter.Name && x.Value == parameter.Value)
        );
    }

    /// <summary>
    /// Example: sheet "Summary" with Region=East and Quarter=Q1 gives "Summary - Region=East,
    /// Quarter=Q1".
    /// </summary>
    public override string ToString()
    {
        // ReSharper disable once UseStringInterpolation
        return SourceSheetName
            + " - "
            + Parameters
                .Select(x => x.Name + "=" + x.Value)
                .ToDelimitedList(", ");
    }
}
