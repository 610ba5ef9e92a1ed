using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

/// <summary>
/// Holds one metadata object per type for a job, worksheet, contact or setting. The objects are
/// written with their SerializedName (KnownTypesBinder.JsonSettings), so plugins can add their own
/// metadata types without this model knowing them.
/// </summary>
public class SerializableMetadataModel
{
	[JsonProperty]
	public List<ISerializableType> Items { get; set; } = new();

	/// <summary>
	/// Returns the stored object of type T; when there is none, a new one is stored and returned,
	/// so changes made to the result are kept.
	/// </summary>
	public T GetMetadata<T>() where T : class, ISerializableType, new()
	{
		var item = Items.OfType<T>().FirstOrDefault();
		if (item == null)
		{
			item = new T();
			Items.Add(item);
		}
		return item;
	}

	/// <summary>
	/// Replaces the stored object of the same type.
	/// </summary>
	public void SetMetadata<T>(T item) where T : class, ISerializableType
	{
		Items.RemoveAll(x => x.GetType() == item.GetType());
		Items.Add(item);
	}

	/// <summary>
	/// Deep copy by a JSON round trip through KnownTypesBinder.
	/// </summary>
	public SerializableMetadataModel Clone()
	{
		return KnownTypesBinder.CloneObject(this);
	}
}
