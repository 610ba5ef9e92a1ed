/*
 * Saved elims hierarchy record holding an Id, a Name, a separate DisplayName and an enabled flag.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveICElimsHierarchyModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public bool IsEnabled { get; set; }
}
