namespace AlmeFen.Client.Model
{
    /// <summary>
    /// The flags that decide which checks ILicenseDto.Load runs. Per the docs, the enterprise
    /// license file overrides machine hash, expiration and AutoRenew.
    /// </summary>
    public interface ILicenseCheckOptions
    {
        /// <summary>
        /// Default False.  Indicate that the license will be re-verified expired after a certain number of days.  Indicates that the license was installed, but not verified for X days.  Use to determine if license is "stale." 
        /// </summary>
        bool CheckLicenseStale { get; set; }

        /// <summary>
        /// Default False.  Indicate that the license will fail if this application's build date is newer than the license's data valid date.  Indicates that the license has expired and no longer can be used with newer versions.
        /// </summary>
        bool CheckVersionChanged { get; set; }

        /// <summary>
        /// Default True.  Indicate that the license will be re-verified if the product code is differen than the product code of the current application.  Indicates that the license was not issued for this product.
        /// </summary>
        bool CheckProductMatches { get; set; }

        /// <summary>
        /// Default False.  If true, check that the MachineHash of the license will be checked against the MachineHash of the hardware.  If can't be verified, the license will be re-validated.  If can't be re-validated, License will not Load.   Use when your software requires Hardware Specific Serial Numbers and you cannot store the License other locations outside of the binary location.
        /// 
        /// NOTE: Ignored if Enterprise License file contents were supplied in LicenseStorageService.
        /// </summary>
        bool CheckMachineHashMatches { get; set; }

        /// <summary>
        /// Default True.  If true, check to see if License is valid and not expired.  If expired, the license will be re-verified.  If Renewed successfully, the license will be considered verified.
        /// 
        /// NOTE: Ignored if Enterprise License file contents were supplied in LicenseStorageService.
        /// </summary>
        bool CheckLicenseExpiration { get; set; }

        /// <summary>
        /// Default False.  When true, causes a call to RenewLicense() on any failure to verify a a license.  When False, the developer using this library is responsible  for noticing the LicenseStatus, can call Renew() to automatically revalidate the license, or Activate() to re-enter the license key to create a new license.   Property value is ignored if Enterprise License file contents were supplied in LicenseStorageService.
        /// </summary>
        /// <returns></returns>
        bool AutoRenew { get; set; }
    }
}
