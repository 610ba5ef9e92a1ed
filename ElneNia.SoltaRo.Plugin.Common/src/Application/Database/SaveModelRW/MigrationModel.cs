/*
 * Carries a list of ISaveProjectModel items, which stays null until assigned.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class MigrationModel
{
    public List<ISaveProjectModel> SaveProjectModels { get; set; }
}
