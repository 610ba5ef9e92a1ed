using ElneNia.Utils.AlmeFen.Model;
using System.Threading.Tasks;

namespace ElneNia.Utils.AlmeFen.Interfaces
{
    /// <summary>
    /// Covers online calls and the offline request and response strings. Both activation paths
    /// yield a LicenseDto.
    /// </summary>
    public interface IClientSideActivationService
    {
        Task<LicenseDto> Activate(ActivateRequestDto request);
        Task Deactivate(DeactivateRequestDto request);
        LicenseDto ProcessActivateResponse(string responseEnc);
        void ProcessDeactivateResponse(string responseEnc);
        string GetActivateRequest(ActivateRequestDto request);
        string GetDeactivateRequest(DeactivateRequestDto request);
    }
}
