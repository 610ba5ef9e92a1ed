/*
 * Contract for turning activation and deactivation requests into licenses. A request can either be
 * awaited directly or be written out as an encoded request string, with the response string handed
 * back in later.
 */
using AlmeFen.Client.Model;
using System.Threading.Tasks;

namespace AlmeFen.Client.Interfaces
{
    public interface IActivationService
    {
        Task<LicenseDto> Activate(ActivateRequestDto request);
        Task Deactivate(DeactivateRequestDto request);
        /// <summary>
        /// LicensingService also passes the text of an enterprise license file through this method.
        /// </summary>
        LicenseDto ProcessActivateResponse(string responseEnc);
        void ProcessDeactivateResponse(string responseEnc);
        string GetActivateRequest(ActivateRequestDto request);
        string GetDeactivateRequest(DeactivateRequestDto request);
    }
}
