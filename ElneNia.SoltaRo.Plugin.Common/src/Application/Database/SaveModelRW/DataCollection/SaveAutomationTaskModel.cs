/*
 * Saved automation task, serialized with Newtonsoft.Json, holding a name, an enabled flag, one
 * action and a list of triggers.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

public class SaveAutomationTaskModel
{
    public SaveAutomationTaskModel()
    {
    }

    public SaveAutomationTaskModel(string name)
    {
        Name = name;
    }

    [JsonProperty] public string Name { get; set; }
    [JsonProperty] public bool Enabled { get; set; }
    [JsonProperty] public IActionSaveModel Action { get; set; }
    /// <summary>
    /// Each new instance gets a freshly generated Id. On deserialization the stored Id is set after
    /// construction and replaces it.
    /// </summary>
    [JsonProperty] public string Id { get; set; } = Utility.CreateId();
    [JsonProperty] public List<ITriggerSaveModel> Triggers { get; set; } = new();
}
