/*
 * Holds the per-instance settings of the repository-backed report store; CheckThrowValid, which
 * the provider's TestConnection calls, requires only a non-empty RootDisplayName.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using System;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;

/// <summary>
/// Settings of the report store kept in the application's own repository.
/// </summary>
public class BuiltInReportProviderSettings : ISourceReportProviderSettings
{
    public string SerializedName => "BuiltInReportProviderSettings";
    public bool Enabled { get; set; }
    /// <summary>
    /// A new GUID per instance; the provider uses it as a segment of its storage path, so it must
    /// stay stable once files are stored.
    /// </summary>
    public string ProviderInstanceID { get; set; } = Guid.NewGuid().ToString();
    public string RootDisplayName { get; set; }
    public string ProviderType => BuiltInReportProvider.kProviderType;
    public string ProviderTypeDisplayName => "SoltaRo Drive";
    public bool CanEdit => true;
    public bool CanTest => true;

    public void CheckThrowValid()
    {
        if (string.IsNullOrEmpty(RootDisplayName))
        {
            throw new Exception("A provider name is required.");
        }
    }
}
