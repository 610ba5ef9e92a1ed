/*
 * Resolves a temp folder for a given path and cleans up local disk storage.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;

public interface ILocalDiskStorage
{
    void Cleanup();
    string GetTempFolder(string path);
}
