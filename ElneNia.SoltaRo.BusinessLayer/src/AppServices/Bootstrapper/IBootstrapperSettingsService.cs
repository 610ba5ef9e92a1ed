namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;

/// <summary>
/// Installer settings and version folders; Settings is only meaningful after LoadFrom succeeds.
/// </summary>
public interface IBootstrapperSettingsService
{
    /// <summary>
    /// Gets the Bootstrapper React UI (SoltaRo.BootstrapperUI) configuration settings.
    /// </summary>
    BootstrapperSettings Settings { get; }
    
    /// <summary>
    ///  Gets installation path that this SoltaRo instance was executed from.
    /// </summary>
    string GetInstallPath();
    
    /// <summary>
    /// Gets the available installation version repository path.
    /// </summary>
    string GetVersionsPath();

    /// <summary>
    /// Gets the effective path where installation versions are managed
    /// </summary>
    string GetEffectiveRepositoryPath();
    
    /// <summary>
    /// Returns the list of available installation versions (relative folder name only --not absolute path)
    /// </summary>
    List<string> GetAvailableVersions();
    
    /// <summary>
    /// Gets the dated stamp on a current version folder
    /// </summary>
    /// <param name="versionName"></param>
    DateTime GetPostedDate(string versionName);
    
    /// <summary>
    /// Gets the active version that this MInstaller/SoltaRo instance is running
    /// </summary>
    string GetActiveVersion();

    /// <summary>
    /// Get the ssl certificate service
    /// </summary>
    SslCertificateService GetCertificateService();

    /// <summary>
    /// Loads the settings for Bootstrapper from a JSON string.  Json string cannot be empty, passed null, have extra properties, or be unparseble.  Throws an
    /// exception if bad.
    /// </summary>
    /// <param name="json"></param>
    void LoadFrom(string json);
}
