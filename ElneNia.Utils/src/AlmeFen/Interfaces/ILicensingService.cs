/*
 * Declares the licensing entry point: callers initialize, read License, listen to
 * OnLicenseUpdated, and activate or deactivate either online or through an offline request and
 * response passed as text.
 */
using AlmeFen.Client.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlmeFen.Client.Service
{
    /// <summary>
    /// Call Initialize before reading License. Until then License is null, and the deactivate
    /// methods throw.
    /// </summary>
    public interface ILicensingService
    {
        ILicenseDto License { get; }
        /// <summary>
        /// In LicensingService this holds the failure from the background renewal that Initialize
        /// starts, and it is never reset once set.
        /// </summary>
        Exception RenewLicenseException { get; }
        event Action OnLicenseUpdated;
        void Initialize();
        Task AutomaticActivate(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null);
        string ManualActivateRequest(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null);
        void ManualActivateResponse(string responseEnc);
        Task AutomaticDeactivate();
        string ManualDeactivateRequest();
        void ManualDeactivateResponse(string responseEnc);
    }
}
