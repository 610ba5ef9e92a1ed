/*
 * Implements ITriggerRoutingService as a no-op: RunQueue finishes at once with a completed task,
 * and Trigger ignores the state it is given, so nothing is queued or routed.
 */
using System.Threading;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;

public class NullTriggerRoutingService : ITriggerRoutingService
{
    public Task RunQueue(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public void Trigger(ITriggerStateInfo stateInfo)
    {
    }
}
