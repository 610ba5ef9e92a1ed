using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using System;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;

/// <summary>
/// Settings of a report source folder: a local folder, a UNC path or a mapped drive folder.
/// </summary>
public class NetworkReportProviderSettings : ISourceReportProviderSettings
{
    public string SerializedName => "NetworkReportProviderSettings";
    public bool Enabled { get; set; }
    public string ProviderInstanceID { get; set; } = Guid.NewGuid().ToString();
    public string RootDisplayName { get; set; }
    public string ProviderType => NetworkReportProvider.kProviderType;
    public string ProviderTypeDisplayName => "Network Folder";
    public bool CanEdit => true;
    public bool CanTest => true;

    /// <summary>
    /// The folder the reports are listed from; may hold the %RepoPath% token.
    /// </summary>
    public string NetworkRootPath { get; set; } = string.Empty;

    public void CheckThrowValid()
    {
        if (string.IsNullOrEmpty(NetworkRootPath))
        {
            throw new Exception("A network path is required.");
        }
    }
}
