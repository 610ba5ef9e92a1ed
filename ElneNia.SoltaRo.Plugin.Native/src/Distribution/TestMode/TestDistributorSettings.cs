/*
 * Settings for the test-mode distributor. It always reports itself as configured, accepts any
 * state as valid, finishes its connection test at once, and has Enabled as its only changeable
 * value.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;


namespace ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;

public class TestDistributorSettings : IDistributorSettings
{
    public string SerializedName => "TestDistributorSettings";
    public string DistributorID => TestDistributor.DistributorID;
    public string DistributorName => TestDistributor.DistributorName;
    public bool IsConfigured => true;
    public bool Enabled { get; set; }

    public void CheckThrowValid()
    {
    }

    public Task TestConnection()
    {
        return Task.CompletedTask;
    }
}
