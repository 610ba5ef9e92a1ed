/*
 * Holds the Slack distributor's enable flag, access token and web API base address. The
 * distributor counts as configured once a token is set, and CheckThrowValid throws when the token
 * or the address is null or empty.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;

/// <summary>
/// Settings for the Slack distributor: the app's access token and the address of Slack's web API.
/// </summary>
public class SlackDistributorSettings : IDistributorSettings
{
    public string SerializedName => "SlackDistributorSettings";
    public string DistributorID => SlackDistributor.DistributorID;
    public string DistributorName => SlackDistributor.DistributorName;
    public bool IsConfigured => !string.IsNullOrEmpty(AccessToken);
    public bool Enabled { get; set; }

    public string? AccessToken { get; set; }

    /// <summary>
    /// Defaults to Slack's public web API, so a new setup only needs the token.
    /// </summary>
    public string ApiUrl { get; set; } = "https://slack.com/api/";

    public void CheckThrowValid()
    {
        if (string.IsNullOrEmpty(AccessToken))
            throw new Exception("An access token is required.");
        if (string.IsNullOrEmpty(ApiUrl))
            throw new Exception("A Slack API address is required.");
    }
}
