using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Service
{
    /// <summary>
    /// Used to validate license automatically, and perform online and offline activation and deactivation.
    /// </summary>
    public interface ILicensingService
    {
        /// <summary>
        /// This supports an always licensed degraded experience.  e.g. "Badgeless" or "Entitlement Limited" operation of the app.
        /// </summary>
        ILicenseDto License { get; }


        /// <summary>
        /// This means you have an RenewLicenseException issue indicating you cannot renew and likely the license needs to be replaced.
        /// </summary>
        Exception RenewLicenseException { get; }
        /// <summary>
        /// Lets callers refresh the UI or entitlements whenever the active license changes.
        /// </summary>
        event Action OnLicenseUpdated;

        /// <summary>
        /// Initialize function load license from storage and check to make sure it is re-verified.
        /// 
        /// It Licenses are expired, missing or invalid it's okay.  This calls allows an app to always
        /// be licensed but operate in a "degraded" state.
        /// e.g. "Badgeless" or "Entitlement Limited" operation of the app.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Activate license and store it using onlline the autoatic Activation Server API.
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <param name="company"></param>
        /// <param name="phone"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task AutomaticActivate(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null);


        /// <summary>
        /// Activates license using offline methods.  Prep for sending via email. 
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <param name="company"></param>
        /// <param name="phone"></param>
        /// <param name="options"></param>
        /// <returns>string content of clipboard data to send via email</returns>
        string ManualActivateRequest(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null);

        /// <summary>
        /// Process response from activation server in offline mode.  Takes content of clipboard or email.
        /// </summary>
        /// <param name="responseEnc">Encrypted respoonse from Activation server that contains license key and related license information.</param>
        void ManualActivateResponse(string responseEnc);

        /// <summary>
        /// Deactivate license and store it using onlline the autoatic Activation Server API.
        /// </summary>
        /// <returns></returns>
        Task AutomaticDeactivate();

        /// <summary>
        /// Deactivates license using offline methods.  Prep for sending via email. 
        /// </summary>
        /// <returns>string content of clipboard data to send via email</returns>
        string ManualDeactivateRequest();

        /// <summary>
        /// Process response from activation server in offline mode.  Takes content of clipboard or email.
        /// </summary>
        /// <param name="responseEnc">Encrypted respoonse from Activation server that contains license key and related license information.</param>
        void ManualDeactivateResponse(string responseEnc);
    }
}
