/*
 * Switches passed to license loading that select which validity checks apply. AutoRenew decides
 * whether Initialize starts a background renewal.
 */
namespace AlmeFen.Client.Model
{
    public interface ILicenseCheckOptions
    {
        bool CheckLicenseStale { get; set; }
        bool CheckVersionChanged { get; set; }
        bool CheckProductMatches { get; set; }
        bool CheckMachineHashMatches { get; set; }
        bool CheckLicenseExpiration { get; set; }
        bool AutoRenew { get; set; }
    }
}
