/*
 * Summarises the contribution license for access checks and a user-count label; a negative
 * RemainingUsers means more users are enabled than the license allows.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

public class ContributionLicenseInfo
{
    public bool HasContribution { get; set; }
    /// <summary>
    /// True when a contribution license has unlimited users, or whenever the remaining count is
    /// zero or more.
    /// </summary>
    public bool AllowAccess => (HasContribution && HasUnlimitedContributionUsers) || RemainingUsers >= 0;
    public bool HasUnlimitedContributionUsers { get; set; }
    public int RemainingUsers { get; set; }

    public void CheckThrowAccess()
    {
        if (!HasContribution)
        {
            throw new Exception("A Contribution license is required.");
        }

        if (RemainingUsers < 0)
        {
            throw new Exception("Too many contribution users are enabled.");
        }
    }

    /// <summary>
    /// RemainingUsers of -3 gives "Too many users enabled - Remove 3 users", and 0 gives "0 users
    /// remaining".
    /// </summary>
    public string GetRemainingLabel()
    {
        if (RemainingUsers >= 0)
        {
            return $"{RemainingUsers} users remaining";
        }
        else
        {
            return $"Too many users enabled - Remove {Math.Abs(RemainingUsers)} users";
        }
    }
}
