using System;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Interfaces
{
    /// <summary>
    /// Reads and writes License Data to storage location 
    /// </summary>
    public interface ILicenseStorageService
    {
        /// <summary>
        /// Event fired whenever the StoreLicenseToFile method is called.
        /// </summary>
        event Action OnLicenseFileUpdated;

        /// <summary>
        /// Reset the License File
        /// </summary>
        void ClearLicense();

        /// <summary>
        /// Read License info from a file.  
        /// </summary>
        /// <returns></returns>
        LicenseDto LoadLicenseFromFile();

        /// <summary>
        /// Write License info to a file.  
        /// </summary>
        /// <param name="licenseDto"></param>
        /// <returns></returns>
        void StoreLicenseToFile(LicenseDto licenseDto);

        /// <summary>
        /// Read the Enterprise License file contents.
        /// </summary>
        /// <returns></returns>
        string GetEnterpriseLicenseFile();
    }
}
