using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

/// <summary>
/// The cloud keeps no baselines, like the on-prem service: no baseline is found and none is
/// written.
/// </summary>
public class CloudBaselineService : IBaselineService
{
    public IJobExecutionDatabase? GetBaselineItem(string sourceJobId)
    {
        return null;
    }

    public void CreateOrUpdateBaseline(string executionId, string sourceJobId)
    {
    }
}
