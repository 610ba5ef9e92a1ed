/*
 * Hands out license storage services that keep their data in the injected repository storage: each
 * CreateInstance call builds a new RepositoryLicenseStorageService over that shared storage,
 * paired with the encryption service the caller passes in.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using AlmeFen.Client.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class LicenseStorageServiceFactoryWithRepository : ILicenseStorageServiceFactory
    {
        private readonly IRepositoryStorageService _repositoryStorageService;

        public LicenseStorageServiceFactoryWithRepository(IRepositoryStorageService repositoryStorageService)
        {
            _repositoryStorageService = repositoryStorageService;
        }

        public ILicenseStorageService CreateInstance(IEncryptionService encryptionService)
        {
            return new RepositoryLicenseStorageService(this._repositoryStorageService, encryptionService);
        }
    }
}
