/*
 * Persisted form of a parameter value, which gives back its value as a string.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel
{
    public interface ISaveParameterValueModel : ISerializableType
    {
        string GetValue();
    }
}
