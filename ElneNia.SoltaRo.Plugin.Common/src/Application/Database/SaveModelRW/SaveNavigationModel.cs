/*
 * Navigation entry naming a saved item by Id and Name, with its JobTypeEnum type and its parent
 * through ParentId.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveNavigationModel
{
    public JobTypeEnum Type { get; set; }
    public string Id { get; set; }
    public string ParentId { get; set; }
    public string Name { get; set; }
}
