/*
 * Saved group with identity, name, an enabled flag and a display order. IsEnabled defaults to
 * false.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveGroupModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }

    public int DisplayOrder { get; set; }
}
