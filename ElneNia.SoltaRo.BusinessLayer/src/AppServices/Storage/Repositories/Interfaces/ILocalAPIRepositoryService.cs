/*
 * Gets and sets the local API settings object as a whole.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface ILocalAPIRepositoryService
{
    LocalAPISettings GetSettings();
    void SetSettings(LocalAPISettings settings);
}
