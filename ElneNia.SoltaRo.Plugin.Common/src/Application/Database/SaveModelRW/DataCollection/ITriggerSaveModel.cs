using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

/// <summary>
/// A saved automation trigger; TriggerTypeId picks the trigger class that is built from it.
/// </summary>
public interface ITriggerSaveModel : ISerializableType
{
	string TriggerTypeId { get; }
}
