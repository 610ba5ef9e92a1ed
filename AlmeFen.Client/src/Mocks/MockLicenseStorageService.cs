/*
 * Keeps the license in memory instead of a file. Storing holds the given object by reference.
 * Loading returns it, or a fresh empty LicenseDto when none is stored, so it never returns null.
 * Clearing and storing both raise OnLicenseFileUpdated.
 */
using System;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Mocks
{
    public class MockLicenseStorageService : ILicenseStorageService
    {
        public event Action OnLicenseFileUpdated;
        public LicenseDto LicenseData { get; set; }
        public string MockEnterpriseLicenseFileData { get; set; }

        public void ClearLicense()
        {
            LicenseData = null;
            OnLicenseFileUpdated?.Invoke();
        }
        public string GetEnterpriseLicenseFile()
        {
            return MockEnterpriseLicenseFileData;
        }
        public LicenseDto LoadLicenseFromFile()
        {
            // An empty LicenseDto is returned rather than null when nothing is stored.
            return LicenseData ?? new LicenseDto();
        }
        public void StoreLicenseToFile(LicenseDto licenseDto)
        {
            LicenseData = licenseDto;
            OnLicenseFileUpdated?.Invoke();
        }
    }
}
