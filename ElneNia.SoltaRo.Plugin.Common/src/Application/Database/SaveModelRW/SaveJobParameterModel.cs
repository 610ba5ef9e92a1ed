/*
 * Saved job parameter and its saved value model. It records the name, the replication mode,
 * whether worksheets are collated and whether the parameter may be used for bursting. It is
 * serialized under the class name.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveJobParameterModel : ISerializableType
{
    public string SerializedName => nameof(SaveJobParameterModel);
    public string Name { get; set; }
    public ReplicationModeType ReplicationMode { get; set; }
    public bool CollateWorksheets { get; set; }
    public bool AllowForBursting { get; set; }
    public ISaveParameterValueModel Value { get; set; }
}
