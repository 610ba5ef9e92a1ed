using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

/// <summary>
/// A saved job or data collection project. Lists of them are written with the type name, which
/// is the class name unless a class gives its own.
/// </summary>
public interface ISaveProjectModelRw : ISerializableType
{
	string Id { get; set; }
	string ParentId { get; set; }
	string Name { get; set; }
	string Etag { get; set; }

	string ISerializableType.SerializedName => GetType().Name;
}
