using ElneNia.Utils.AlmeFen.Model;
using System;

namespace ElneNia.Utils.AlmeFen.Interfaces
{
    /// <summary>
    /// Implementations raise OnLicenseFileUpdated after every store and clear.
    /// </summary>
    public interface ILicenseStorageService
    {
        event Action OnLicenseFileUpdated;
        void ClearLicense();
        LicenseDto LoadLicenseFromFile();
        void StoreLicenseToFile(LicenseDto licenseDto);
        string GetEnterpriseLicenseFile();
    }
}
