/*
 * Bag of string settings identified by Id. The dictionary starts empty, never null.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SavePropertyStorageBag
{
    public string Id { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Summary text built from the Id and the setting count. For example, Id "mail" with two
    /// settings gives "mail - 2 Settings".
    /// </summary>
    public override string ToString()
    {
        return $"{Id} - {Settings.Count} Settings";
    }
}
