/*
 * Serializable settings for one source report provider instance, keyed by ProviderInstanceID, with
 * display names, edit and test capability flags, and a check that throws when invalid.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage
{
    public interface ISourceReportProviderSettings: ISerializableType
    {
        bool Enabled { get; set; }
        string ProviderInstanceID { get; set; }
        string RootDisplayName { get; set; }
        string ProviderType { get; }
        string ProviderTypeDisplayName { get; }
        bool CanEdit { get; }
        bool CanTest { get; }

        void CheckThrowValid();
    }
}
