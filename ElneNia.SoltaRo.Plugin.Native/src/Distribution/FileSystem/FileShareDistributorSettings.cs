using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;

/// <summary>
/// Settings for the network folder distributor; the folder is set per job step, so there is
/// nothing else to configure.
/// </summary>
public class FileShareDistributorSettings : IDistributorSettings
{
    public string SerializedName => "FileShareDistributorSettings";
    public string DistributorID => FileShareDistributor.DistributorID;
    public string DistributorName => FileShareDistributor.DistributorName;
    public bool IsConfigured => true;
    public bool Enabled { get; set; }

    public void CheckThrowValid()
    {
    }
}
