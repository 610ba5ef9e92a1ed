/*
 * Pairs a burst parameter name with its saved value model.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveBurstParameterModel
{
    public string Name { get; set; }

    public ISaveParameterValueModel Value { get; set; }
}
