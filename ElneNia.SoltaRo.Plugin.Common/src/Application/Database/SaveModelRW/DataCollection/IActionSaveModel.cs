using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

/// <summary>
/// A saved automation action; ActionTypeId picks the action class that is built from it.
/// </summary>
public interface IActionSaveModel : ISerializableType
{
	string ActionTypeId { get; }
}
