using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;

namespace ElneNia.SoltaRo.Plugin.Google.SourceReportProvider;

/// <summary>
/// A Google Drive report source: the folder BaseFolder (a '/'-separated path; empty is the root)
/// of My Drive, or of the shared drive DriveId, read with a service account key that impersonates
/// UserEmail.
/// </summary>
public class GoogleDriveReportProviderSettings : ISourceReportProviderSettings
{
    public string SerializedName => "GoogleDriveReportProviderSettings";
    public bool Enabled { get; set; }
    public string ProviderInstanceID { get; set; } = Guid.NewGuid().ToString();
    public string RootDisplayName { get; set; } = "Google Drive";
    public string ProviderType => "googledrive";
    public string ProviderTypeDisplayName => "Google Drive";
    public bool CanEdit => true;
    public bool CanTest => true;

    public string UserEmail { get; set; }
    public string DriveId { get; set; }
    public string BaseFolder { get; set; }
    public string ApplicationName { get; set; }
    public string KeyJson { get; set; }

    public void CheckThrowValid()
    {
        if (string.IsNullOrWhiteSpace(RootDisplayName))
            throw new Exception("A Report Provider Name is required.");
        if (string.IsNullOrEmpty(ApplicationName))
            throw new Exception("An Application Name is required.");
        if (string.IsNullOrEmpty(KeyJson))
            throw new Exception("A Service Account (JSON) value is required.");
    }
}
