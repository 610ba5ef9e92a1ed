using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;

namespace ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider;

/// <summary>
/// A SharePoint report source: the document libraries of every site the Microsoft 365 user signed
/// in for "graph" can reach.
/// </summary>
public class SharePointReportProviderSettings : ISourceReportProviderSettings
{
    public string SerializedName => "SharePointReportProviderSettings";
    public bool Enabled { get; set; }
    public string ProviderInstanceID { get; set; } = Guid.NewGuid().ToString();
    public string RootDisplayName { get; set; } = "SharePoint";
    public string ProviderType => "sharepoint";
    public string ProviderTypeDisplayName => "SharePoint";
    public bool CanEdit => true;
    public bool CanTest => true;

    public void CheckThrowValid()
    {
        if (string.IsNullOrWhiteSpace(RootDisplayName))
            throw new Exception("A Report Provider Name is required.");
    }
}
