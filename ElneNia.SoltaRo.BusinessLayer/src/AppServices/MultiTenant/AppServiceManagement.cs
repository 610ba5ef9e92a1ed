/*
 * Implements the app service start and stop contract without doing any work: both methods ignore
 * the application id and return an already completed task holding true.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    public class AppServiceManagement : IAppServiceManagement
    {
        public AppServiceManagement()
        {
        }

        public Task<bool> StartAppService(string applicationId)
        {
            return Task.FromResult(true);
        }

        public Task<bool> StopAppService(string applicationId)
        {
            return Task.FromResult(true);
        }
    }
}
