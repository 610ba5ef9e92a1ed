using System.Threading.Tasks;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Interfaces
{
    /// <summary>
    /// Wraps the API for the Activation Server 
    /// </summary>
    public interface IActivationService
    {
        /// <summary>
        /// Create response from Activation Server Request for Activation via API post request. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<LicenseDto> Activate(ActivateRequestDto request);

        /// <summary>
        /// Create response from Activation Server Request via API post request. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task Deactivate(DeactivateRequestDto request);

        /// <summary>
        /// Create Activation Server Request to be sent via Email
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Encrypted Request String</returns>
        string GetActivateRequest(ActivateRequestDto request);

        /// <summary>
        /// Create Activation Server Request to be sent via Email
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Encrypted Request String</returns>
        string GetDeactivateRequest(DeactivateRequestDto request);

        /// <summary>
        /// Process response from Activation Server 
        /// </summary>
        /// <param name="responseEnc">Encrypted Response String</param>
        /// <returns></returns>
        LicenseDto ProcessActivateResponse(string responseEnc);

        /// <summary>
        /// Process Activation Server Request via API post 
        /// </summary>
        /// <param name="responseEnc">Encrypted Response String</param>
        /// <returns></returns>
        void ProcessDeactivateResponse(string responseEnc);
    }
}
