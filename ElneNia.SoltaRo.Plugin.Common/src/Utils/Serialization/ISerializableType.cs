/*
 * Exposes the name under which a type is serialized.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Utils.Serialization
{
    public interface ISerializableType
    {
        string SerializedName { get; }
    }
}
