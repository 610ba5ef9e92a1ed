/*
 * Persists a single license as encrypted JSON at a fixed path, and reads enterprise license files
 * found beside it. Saving serializes the license, encrypts it through the injected
 * IEncryptionService and writes it. Loading reverses those steps and returns an empty LicenseDto
 * when the file is absent or unreadable, deleting an unreadable file. Each store or clear raises
 * OnLicenseFileUpdated, which LicensingService subscribes to so its in-memory license is reloaded
 * after every write.
 */
using System;
using System.IO;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;
using System.Linq;
using Newtonsoft.Json;

namespace AlmeFen.Client.Service
{
    public class LicenseStorageService : ILicenseStorageService
    {
        public event Action OnLicenseFileUpdated;

        public IEncryptionService EncryptionService { get; set; }
        public string FileName { get; }

        public LicenseStorageService(string fileName, IEncryptionService encryptionService)
        {
            EncryptionService = encryptionService;
            this.FileName = fileName;
        }

        public string GetEnterpriseLicenseFile()
        {
            // Takes the first *.license file in the license file's directory; which file comes
            // first when several exist depends on Directory.GetFiles ordering. Directory.GetFiles
            // throws if the directory does not exist.
            var file = Directory.GetFiles(Path.GetDirectoryName(FileName), "*.license").FirstOrDefault();
            if (file != null)
            {
                return File.ReadAllText(file);
            }
            return null;
        }

        public LicenseDto LoadLicenseFromFile()
        {
            if (!File.Exists(FileName))
            {
                // A missing file yields an empty license rather than null, so callers can use
                // members on the result without a null check.
                return new LicenseDto();
            }

            try
            {
                // Load from disk
                var filecontent = File.ReadAllText(FileName);
                var license = EncryptionService.Decrypt(filecontent);
                return JsonConvert.DeserializeObject<LicenseDto>(license);
            }
            catch (Exception)
            {
                // Deleting the file keeps a corrupt copy from being read again. A failure to
                // delete is swallowed, and the empty license is still returned.
                try
                {
                    // If we fail to read or decode the license file, just delete it and move on
                    File.Delete(FileName);
                }
                catch (Exception) { }
            }

            // Return empty
            return new LicenseDto();
        }

        public void StoreLicenseToFile(LicenseDto licenseDto)
        {
            // File.Delete does nothing when the file is missing, so the first store also succeeds.
            File.Delete(FileName);
            var plain = JsonConvert.SerializeObject(licenseDto);
            var encrypted = EncryptionService.Encrypt(plain);
            File.WriteAllText(FileName, encrypted);
            // Raised after the write so subscribers reload from the new content. Handlers run
            // synchronously on the calling thread.
            OnLicenseFileUpdated?.Invoke();
        }

        public void ClearLicense()
        {
            File.Delete(FileName);
            OnLicenseFileUpdated?.Invoke();
        }
    }
}
