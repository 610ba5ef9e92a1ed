/*
 * Implements the baseline service for on-premises installs by resolving a Baseline folder that
 * sits beside the repository folder. Baseline databases in that folder are named by source job id
 * with a .db extension.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class OnPremBaselineService : IBaselineService
{
    private string _baselineFolder;
    private readonly IJobHistoryDatabaseRepositoryService _jobExecutionDatabaseProvider;

    public OnPremBaselineService(IRepoPathService repoPathService, IJobHistoryDatabaseRepositoryService jobExecutionDatabaseProvider)
    {
        _jobExecutionDatabaseProvider = jobExecutionDatabaseProvider;
        // Example: a repo path of C:\Data\Repo gives C:\Data\Repo\..\Baseline. Path.Combine does
        // not normalise the "..", so it is resolved against the parent folder only when the file
        // system uses the path.
        _baselineFolder = Path.Combine(repoPathService.GetRepoPath(), "..\\Baseline");
    }

    public IJobExecutionDatabase? GetBaselineItem(string sourceJobId)
    {
        System.IO.File.Exists(Path.Combine(_baselineFolder, $"{sourceJobId}.db"));

        return null;
    }

    public void CreateOrUpdateBaseline(string executionId, string sourceJobId)
    {
    }
}
