using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;

/// <summary>
/// SharePoint uploads go through Graph as the user signed in for "graph". TestSiteUrl is the
/// folder the settings' test checks; ClientId, TenantId and the secrets are kept only for the
/// upgrade into the shared Graph settings.
/// </summary>
public class SharePointDistributorSettings : IDistributorSettings
{
    public string SerializedName => "SharePointDistributorSettings";
    public string DistributorID => SharePointDistributor.DistributorID;
    public string DistributorName => SharePointDistributor.DistributorName;
    public bool Enabled { get; set; }
    public bool UseModernAuth { get; set; } = true;
    public string UserName { get; set; }
    public string Password { get; set; }
    public string TestSiteUrl { get; set; }
    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string Secret { get; set; }
    public string SecretNew { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(TestSiteUrl);

    public void CheckThrowValid()
    {
        if (!Uri.TryCreate(TestSiteUrl, UriKind.Absolute, out _))
            throw new Exception("A Test Site Url is required.");
        if (!UseModernAuth && string.IsNullOrEmpty(UserName))
            throw new Exception("A Username is required.");
    }
}
