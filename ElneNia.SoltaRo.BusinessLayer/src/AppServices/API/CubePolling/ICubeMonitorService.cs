/*
 * Contract for the periodic job queue cube check, with disposal through IDisposable.
 */
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.CubePolling
{
    public interface ICubeMonitorService : IDisposable
    {
        Task CheckPollingCubes();
    }
}
