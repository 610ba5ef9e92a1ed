/*
 * Returns the repository path as a string.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

public interface IRepoPathService
{
    public string GetRepoPath();
}
