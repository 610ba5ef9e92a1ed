/*
 * Holds the repository root path supplied at construction and returns it unchanged, without
 * normalizing or checking it.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

public class RepoPathService : IRepoPathService
{
    private readonly string _repoPath;

    public RepoPathService(string repoPath)
    {
        _repoPath = repoPath;
    }

    public string GetRepoPath()
    {
        return _repoPath;
    }
}
