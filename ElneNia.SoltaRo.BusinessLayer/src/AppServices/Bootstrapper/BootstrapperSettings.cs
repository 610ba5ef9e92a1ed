using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ElneNia.Utils.Static.Security;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;

/// <summary>
/// Dto class for Bootstrapper settings used to translate json to and from a physical file.
/// </summary>
public class BootstrapperSettings
{
    /// <summary>
    /// Unique ID of this specific worker machine.  
    /// </summary>
    public string? InstanceId { get; set; }

    /// <summary>
    /// The version (deployed subdirectory under repository path) to start/attempt to start.
    /// </summary>
    public string? ActiveVersion { get; set; }

    /// <summary>
    /// The drive/path to the centralized root directory repository where all versions can be found.
    /// </summary>
    public string? RepositoryPath { get; set; }

    /// <summary>
    /// All recent repo paths in the order they were added.
    /// </summary>
    public List<string> AvailableRepoPaths { get; set; } = new();

    /// <summary>
    /// Port number to initialize the service with. (As of Bootstrapper build 1)
    /// </summary>
    public int ListenPortNumber { get; set; } = 8400;

    /// <summary>
    /// The path to the certificate file to use for SSL for port 443
    /// </summary>
    public string? CertificateFile { get; set; }

    /// <summary>
    /// Legacy property since v3 of this dto.  This plaintext should not be used and is only provided here to aide in upgrading older installs.
    /// </summary>
    [Obsolete("Use UnencryptedCertificatePassword in place of this. Here for legacy upgrade only.")]
    public string? CertificatePassword { get; set; }

    /// <summary>
    /// Instructs the worker machine to operate using SSL
    /// </summary>
    public bool UseSSL { get; set; }

    /// <summary>
    /// Each instance has an environment which can be SoltaRo or Bootstrapper.
    /// </summary>
    public string? AppMode { get; set; }

    /// <summary>
    /// Set on your workstation before deploying (for secured tls connections)
    /// Changing this Certificate password *WILL* make your app inaccessible on tls port 443
    ///  It must match the password you've set into a "bootstrapper.certificate.password" environment variable.
    /// </summary>
    public string? EncryptedCertificatePassword { get; set; }

    /// <summary>
    /// The resolved and ready-to-use certificate password
    /// </summary>
    [JsonIgnore]
    public string? UnencryptedCertificatePassword
    {
        get
        {
            // An empty or null stored value is returned as it is, without decrypting.
            return !string.IsNullOrEmpty(this.EncryptedCertificatePassword)
                ? AesSecurity.Decrypt(this.EncryptedCertificatePassword)
                : this.EncryptedCertificatePassword;
        }
        set
        {
            // Clearing the password stores an empty string, not null.
            this.EncryptedCertificatePassword = string.IsNullOrEmpty(value)
                ? string.Empty
                : AesSecurity.Encrypt(value);
        }
    }

    /// <summary>
    /// From bootstrapper version 2, limit running jobs per worker. (Used in load balancing scenario)
    /// </summary>
    public int MaxRunningJobs { get; set; } = 4;

    /// <summary>
    /// The configuration file name to save/load from for this instance.
    /// </summary>
    [JsonIgnore]
    public string? Filename { get; set; }

    /// <summary>
    /// Instructs the worker machine to support load balancing between one or more workers.
    /// </summary>
    public bool LoadBalancerMode { get; set; }



    /// <summary>
    /// Constructs the class from an empty state
    /// </summary>
    public BootstrapperSettings() { }

    /// <summary>
    /// Constructs the class from the specified filename.  
    /// </summary>
    /// <param name="filename">Filename of the JSON file</param>
    public BootstrapperSettings(string filename)
    {
        this.Filename = filename;
    }

    /// <summary>
    /// Callback from the Newtonsoft.JSON library to catch directions in the configuration file before populating the model.
    /// </summary>
    /// <param name="context">Details about the deserialization</param>
    [System.Runtime.Serialization.OnDeserialized]
    void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
        //Key transition from v3 to v4
        if (!string.IsNullOrEmpty(this.CertificatePassword))
        {
            this.UnencryptedCertificatePassword = this.CertificatePassword;
            this.CertificatePassword = string.Empty;
        }
    }

    /// <summary>
    /// Serializes this model to the Filename member of this instance.
    /// </summary>
    public void Save()
    {
        // Save failures are ignored, so callers cannot tell whether the file was written.
        try
        {
            if (string.IsNullOrEmpty(this.Filename))
            {
                return;
            }

            // Key upgrade from v3 to v4 secure edition
            if (!string.IsNullOrEmpty(this.CertificatePassword))
            {
                this.UnencryptedCertificatePassword = this.CertificatePassword;
                this.CertificatePassword = string.Empty;
            }

            var output = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(this.Filename, output);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Instantiate a BootstrapperSettings object from a JSON text file without individually enforcing its members.
    /// </summary>
    /// <param name="filename">The physical file to load parameters from.</param>
    /// <returns>The instance if able to load and deserialize the provided file or the preinitialized BootstrapperSettings with filename hydrated.</returns>
    public static BootstrapperSettings LoadFromFile(string filename)
    {
        try
        {
            // A missing, unreadable or null file never throws; it gives defaults with only
            // Filename set, so a later Save creates the file.
            if (!File.Exists(filename))
            {
                return new BootstrapperSettings(filename);
            }

            var fileRead = File.ReadAllText(filename);
            var result = JsonConvert.DeserializeObject<BootstrapperSettings>(fileRead);

            if (result == null)
            {
                return new BootstrapperSettings(filename);
            }

            // Filename is excluded from JSON, so it is restored from the path that was read.
            result.Filename = filename;
            return result;
        }
        catch (Exception)
        {
            return new BootstrapperSettings(filename);
        }
    }

    /// <summary>
    /// Adds the path to the end of the MRU list and saves the settings, unless it is blank or already in the list.
    /// </summary>
    /// <param name="path">Provided repo path. (Usually selected from the RepositoryPath dropdown when changed.)</param>
    public void AddMruRepoPath(string path)
    {
        // Matching is exact and case sensitive; blank or whitespace paths are never stored, and
        // saving happens only when the list changes.
        if (!this.AvailableRepoPaths.Contains(path) && !string.IsNullOrWhiteSpace(path))
        {
            this.AvailableRepoPaths.Add(path);
            this.Save();
        }
    }
}
