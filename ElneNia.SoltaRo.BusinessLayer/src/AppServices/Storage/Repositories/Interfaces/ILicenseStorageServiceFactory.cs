/*
 * Creates a license storage service bound to the given encryption service.
 */
using AlmeFen.Client.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface ILicenseStorageServiceFactory
{
    ILicenseStorageService CreateInstance(IEncryptionService encryptionService);
}
