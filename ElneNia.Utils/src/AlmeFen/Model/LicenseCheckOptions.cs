/*
 * Default options with every check and automatic renewal turned on, so callers only need to turn
 * off what they do not want.
 */
namespace AlmeFen.Client.Model
{
    public class LicenseCheckOptions : ILicenseCheckOptions
    {
        public bool CheckLicenseStale { get; set; } = true;
        public bool CheckVersionChanged { get; set; } = true;
        public bool CheckProductMatches { get; set; } = true;
        public bool CheckMachineHashMatches { get; set; } = true;
        public bool CheckLicenseExpiration { get; set; } = true;
        /// <summary>
        /// When true, Initialize reactivates a stored license that has a key in the background, on
        /// every startup.
        /// </summary>
        public bool AutoRenew { get; set; } = true;
    }
}
