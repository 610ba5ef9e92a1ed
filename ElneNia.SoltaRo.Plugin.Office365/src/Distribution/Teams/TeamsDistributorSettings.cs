using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;

/// <summary>
/// Teams sends as the Microsoft 365 user signed in for "graph"; the test channel
/// ("TeamName/ChannelName") is where the settings' test message goes.
/// </summary>
public class TeamsDistributorSettings : IDistributorSettings
{
    public string SerializedName => "TeamsDistributorSettings";
    public string DistributorID => TeamsDistributor.DistributorID;
    public string DistributorName => TeamsDistributor.DistributorName;
    public bool Enabled { get; set; }
    public TeamsTypeEnum TeamsType { get; set; } = TeamsTypeEnum.Graph;
    public string TestTeamChannel { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(TestTeamChannel);

    public void CheckThrowValid()
    {
        if (string.IsNullOrWhiteSpace(TestTeamChannel) || TestTeamChannel.Split('/').Length != 2)
            throw new Exception("A Test Channel is required, in the form 'TeamName/ChannelName'.");
    }
}
