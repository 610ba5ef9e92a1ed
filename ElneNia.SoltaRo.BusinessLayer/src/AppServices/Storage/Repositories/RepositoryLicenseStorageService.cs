/*
 * Persists the product license in repository storage as an encrypted JSON file,
 * License/license.dat, using the injected encryption service in both directions. Loading reads,
 * decrypts and deserializes in one guarded block, so any failure comes back as an empty LicenseDto
 * instead of an exception. Storing and clearing both raise OnLicenseFileUpdated after the storage
 * change. The enterprise license is read separately as plain text.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class RepositoryLicenseStorageService : ILicenseStorageService
{
    private readonly IRepositoryStorageService _repositoryStorageService;

    public RepositoryLicenseStorageService(IRepositoryStorageService repositoryStorageService, IEncryptionService encryptionService)
    {
        _repositoryStorageService = repositoryStorageService;
        EncryptionService = encryptionService;
    }

    public string GetEnterpriseLicenseFile()
    {
        return _repositoryStorageService.GetItemAsString("License/enterprise.license");
    }

    public LicenseDto LoadLicenseFromFile()
    {
        try
        {
            // Decrypt file
            string encryptedData = _repositoryStorageService.GetItemAsString("License/license.dat");
            string decryptedData = EncryptionService.Decrypt(encryptedData);
            // A decrypted JSON literal "null" deserializes to null, which is also replaced by an
            // empty LicenseDto.
            return JsonConvert.DeserializeObject<LicenseDto>(decryptedData, KnownTypesBinder.JsonSettings) ?? new LicenseDto();
        } catch (Exception)
        {
            return new LicenseDto();
        }
    }

    public void StoreLicenseToFile(LicenseDto licenseDto)
    {
        // Serialize to JSON
        string serializedData = JsonConvert.SerializeObject(licenseDto);

        // Encrypt serialized JSON
        string encryptedData = EncryptionService.Encrypt(serializedData);

        // Save file - encrypted
        _repositoryStorageService.SetItem("License/license.dat", encryptedData);

        // Raised only after the write completes, so handlers that reload the license see the new
        // file.
        OnLicenseFileUpdated?.Invoke();
    }

    public void ClearLicense()
    {
        _repositoryStorageService.DeleteItem("License/license.dat");

        OnLicenseFileUpdated?.Invoke();
    }

    public event Action? OnLicenseFileUpdated;
    /// <summary>
    /// Settable, so the service can be replaced after construction. Data written with one
    /// encryption service loads as an empty license under another that cannot decrypt it.
    /// </summary>
    public IEncryptionService EncryptionService { get; set; }
}
