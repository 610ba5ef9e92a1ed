using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Service;

namespace AlmeFen.Client.Model
{
    /// <summary>
    /// License data returned by activation and stored between runs, together with the status that
    /// Load computes from it.
    /// </summary>
    public interface ILicenseDto
    {
        /// <summary>
        /// Client Provided code that identifies this license (only exists for perpetual or subscription licenses).
        /// </summary>
        string LicenseKey { get; set; }
        /// <summary>
        /// Server Provided code that identifies this license (only exists for perpetual or subscription licenses).
        /// </summary>
        string LicenseCode { get; set; }
        /// <summary>
        /// Client Provided code that identifies LicenseType when issuing license file (can be anything). 
        /// </summary>
        LicenseTypeEnum LicenseTypeName { get; set; }
        /// <summary>
        /// Client Provided Product Name that identifies what software this license was issued for (can be anything).
        /// </summary>
        string ProductName { get; set; }
        /// <summary>
        /// Client Provided Product Code that identifies what software this license was issued for (can be anything).
        /// </summary>
        string ProductCode { get; set; }
        /// <summary>
        /// Server Provided end date for license validity, and the ability to renew.  After this date, a client must request renewal via EMAIL.
        /// </summary>
        DateTime Expiration { get; set; }
        /// <summary>
        /// Server Provided number of days license is valid.
        /// </summary>
        int ExpirationsDays { get; set; }
        /// <summary>
        /// Server Provided option flags to mark the license for configurable behaviors.
        /// </summary>
        List<LicenseMetasDto> Options { get; set; }
        /// <summary>
        /// Server Provided list of entitlements (access flags) that identify what feature specific modules can be unlocked with this license.
        /// </summary>
        List<AccessEntitlementsDto> Entitlements { get; set; }
        /// <summary>
        /// Client Provided Contact Name
        /// </summary>
        string ContactName { get; set; }
        /// <summary>
        /// Client Provided Contact Email
        /// </summary>
        string ContactEmail { get; set; }
        /// <summary>
        /// Client Provided Contact Company Name
        /// </summary>
        string ContactCompany { get; set; }
        /// <summary>
        /// Client Provided Contact Phone
        /// </summary>
        string ContactPhone { get; set; }
        /// <summary>
        /// Version last verified.  Used as a secondary check if ActivationServiceUrl can't be reached, or to show the last time the license was verified 
        /// </summary>
        string Version { get; set; }
        /// <summary>
        /// Hash identifying specific machine this license is tied to (linux only)
        /// </summary>
        string MachineHash { get; set; }
        /// <summary>
        /// Expiration used to verify this DLL and with an expired date will fail.  Used when verifying and calling Load() function.  Also set when parsing an Enterprise License File and loading it.
        /// </summary>
        DateTime DataValidUntil { get; set; }
        /// <summary>
        /// Enterprise Flag used to indicate a file based license.  Prevents server calls.
        /// </summary>
        bool IsEnterpriseFile { get; set; }
        /// <summary>
        /// Server Provided number of days license is valid.
        /// </summary>
        int DataValidExpiresDays { get; set; }
        /// <summary>
        /// These four members hold the result of the last check, not data sent by the server.
        /// </summary>
        LicenseStatusEnum LicenseStatus { get; set; }
        bool AllowAccess { get; set; }
        string LicenseStatusDetails { get; set; }
        /// <summary>
        /// Lets callers tell an unactivated default license apart from one that was issued.
        /// </summary>
        bool HasLicenseKey { get; set; }

        /// <summary>
        /// Ensure the license is valid.   Will check expiration date, perform re-activation as necessary.
        ///
        /// Properties on ILicensingService: 
        /// CheckLicense.LicenseStatus, 
        /// CheckLicense.LicenseStatusDetails,
        /// CheckLicense.CheckAccessToModule()
        /// After calling Load, the Expires property is updated with a new date.
        /// </summary>
        void CheckLicenseFail(string module = null);

        /// <summary>
        /// Determine if the license provided contains entitlements for accessing
        /// a specified module.
        /// </summary>
        bool CheckAccessToModule(string module);

        /// <summary>
        /// Dump the saved license to file
        /// </summary>
        /// <param name="writer">Console output used if null.</param>
        void Dump(TextWriter writer = null);

        /// <summary>
        /// Fills in the status members by comparing the license with the current machine, the
        /// product and the enabled options.
        /// </summary>
        void Load(IMachineHashService machineHashService, IProductInfoService productInfoService, ILicenseCheckOptions options);
    }
}
