/*
 * Carries navigation entries and read-write project save models. Both lists stay null until
 * assigned.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class MigrationModelRw
{
    public List<SaveNavigationModel> NavigationModels { get; set; }
    public List<ISaveProjectModelRw> SaveProjectModels { get; set; }
}
