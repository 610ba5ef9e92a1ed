/*
 * Saved JE suffix: Id, Etag, Name, a counter format string and the next counter value.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveJESuffixModel
{
    public string Id { get; set; }

    public string Etag { get; set; }

    public string Name { get; set; }
    public string SuffixCounterFormat { get; set; }
    public int SuffixCounterNext { get; set; }
}
