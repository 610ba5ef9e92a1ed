using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    /// <summary>
    /// Starts and stops application services by id; the bool result reports whether the call
    /// succeeded, so callers must check it.
    /// </summary>
    public interface IAppServiceManagement
    {
        /// <summary>
        /// Start an application service.
        /// </summary>
        /// <param name="applicationId">The application service id.</param>
        Task<bool> StartAppService(string applicationId);

        /// <summary>
        /// Stop an application service.
        /// </summary>
        /// <param name="applicationId">The application service id.</param>
        Task<bool> StopAppService(string applicationId);
    }
}
