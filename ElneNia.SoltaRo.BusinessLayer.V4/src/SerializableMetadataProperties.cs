using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

/// <summary>
/// The upgrade writes a model's metadata as a set of objects keyed by their serialized names;
/// the model keeps one object per type, so the keys are dropped.
/// </summary>
public static class SerializableMetadataProperties
{
    extension(SerializableMetadataModel model)
    {
        public Dictionary<string, ISerializableType> Properties
        {
            set => model.Items = value.Values.ToList();
        }
    }
}
