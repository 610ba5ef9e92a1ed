/*
 * Serializable distributor settings naming the distributor, with enabled and configured flags and
 * a check that throws when invalid.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution
{
    public interface IDistributorSettings:ISerializableType
    {
        string DistributorID { get; }
        string DistributorName { get; }
        bool IsConfigured { get; }
        bool Enabled { get; set; }

        void CheckThrowValid();
    }
}
