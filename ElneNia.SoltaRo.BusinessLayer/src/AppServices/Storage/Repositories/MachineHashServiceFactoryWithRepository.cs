/*
 * Creates machine hash services backed by the repository storage it was constructed with; each
 * CreateInstance call returns a new RepositoryMachineHashService over that same storage service.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using AlmeFen.Client.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class MachineHashServiceFactoryWithRepository : IMachineHashServiceFactory
    {
        private readonly IRepositoryStorageService _repositoryStorageService;

        public MachineHashServiceFactoryWithRepository(IRepositoryStorageService repositoryStorageService)
        {
            this._repositoryStorageService = repositoryStorageService;
        }


        public IMachineHashService CreateInstance()
        {
            return new RepositoryMachineHashService(this._repositoryStorageService);
        }
    }
}
