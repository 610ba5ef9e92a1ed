/*
 * Contract for persisting a license and reading an enterprise license file. Changes are signalled
 * through OnLicenseFileUpdated, which LicensingService uses to reload.
 */
using AlmeFen.Client.Model;
using System;

namespace AlmeFen.Client.Interfaces
{
    public interface ILicenseStorageService
    {
        event Action OnLicenseFileUpdated;
        void ClearLicense();
        LicenseDto LoadLicenseFromFile();
        void StoreLicenseToFile(LicenseDto licenseDto);
        string GetEnterpriseLicenseFile();
    }
}
