/*
 * Records an execution as the baseline for a source job, and later returns that baseline's
 * execution database.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IBaselineService
{
    void CreateOrUpdateBaseline(string executionId, string sourceJobId);

    IJobExecutionDatabase GetBaselineItem(string sourceJobId);
}
