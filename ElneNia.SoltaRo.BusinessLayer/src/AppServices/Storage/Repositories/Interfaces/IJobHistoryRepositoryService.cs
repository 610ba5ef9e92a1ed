/*
 * Disposable list of saved job runs, with single or full deletion, a preserve flag per execution,
 * and a retention pass.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IJobHistoryRepositoryService : IDisposable
{
    event Action OnHistoryChanged;
    /// <summary>
    /// The filter defaults to InvocationMethodEnum.None; what None selects is decided by the
    /// implementation.
    /// </summary>
    List<SaveJobInfoEntry> GetHistory(InvocationMethodEnum invocationMethod = InvocationMethodEnum.None);
    void DeleteHistory(string jobInfoExecutionId);
    void DeleteAll();
    bool GetPreserveHistoryFlag(string executionId);
    void SetPreserveHistoryFlag(string executionId, bool value);
    void EnforceRetention();
}
