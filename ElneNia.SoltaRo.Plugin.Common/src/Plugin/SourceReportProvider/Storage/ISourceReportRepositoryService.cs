/*
 * Stores source report provider settings by instance ID. Settings can be set, removed, tested for
 * or listed, and one can be fetched by ID or by a source file descriptor.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage
{
    public interface ISourceReportRepositoryService
    {
        void RemoveSourceReportProviderSettings(string id);
        bool HasSourceReportProviderSettings(string id);
        void SetSourceReportProviderSettings(ISourceReportProviderSettings providerSetting);
        System.Collections.Generic.List<ISourceReportProviderSettings> GetSourceReportProviderSettings();
        ISourceReportProviderSettings GetSourceReportProviderSettings(string instanceId);
        /// <summary>
        /// The generic overload returns the settings typed as T, and the class constraint allows
        /// that result to be null.
        /// </summary>
        T GetSourceReportProviderSettings<T>(string instanceId)  where T : class, ISourceReportProviderSettings;
        ISourceReportProviderSettings GetSourceReportProviderSettings(ReportProvider.Model.SourceFileDescriptor fileDescriptor);
    }
}
