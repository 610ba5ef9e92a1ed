/*
 * Describes a license as stored fields plus status fields that Load computes by checking them
 * against the running product and machine; the other methods answer entitlement and option
 * queries, enforce access, or print a report.
 */
using AlmeFen.Client.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace AlmeFen.Client.Model
{
    /// <summary>
    /// Status fields are valid only after Load has run.
    /// </summary>
    public interface ILicenseDto
    {
        string LicenseKey { get; set; }
        string LicenseCode { get; set; }
        LicenseTypeEnum LicenseTypeName { get; set; }
        string ProductName { get; set; }
        string ProductCode { get; set; }
        DateTime Expiration { get; set; }
        int ExpirationsDays { get; set; }
        List<LicenseMetasDto> Options { get; set; }
        List<AccessEntitlementsDto> Entitlements { get; set; }
        string ContactName { get; set; }
        string ContactEmail { get; set; }
        string ContactCompany { get; set; }
        string ContactPhone { get; set; }
        string Version { get; set; }
        string MachineHash { get; set; }
        DateTime DataValidUntil { get; set; }
        bool IsEnterpriseFile { get; set; }
        int DataValidExpiresDays { get; set; }
        LicenseStatusEnum LicenseStatus { get; set; }
        /// <summary>
        /// In LicenseDto this is true only when Load ended with Success, and CheckLicenseFail
        /// throws while it is false.
        /// </summary>
        bool AllowAccess { get; set; }
        string LicenseStatusDetails { get; set; }
        /// <summary>
        /// Set by Load to whether LicenseKey is non-empty; before Load it is false.
        /// </summary>
        bool HasLicenseKey { get; set; }
        bool CheckAccessToModule(string module);
        void CheckLicenseFail(string module = null);
        void Dump(TextWriter writer = null);
        void Load(IMachineHashService machineHashService, IProductInfoService productInfoService, ILicenseCheckOptions options);
        string GetOption(string optionName, string defaultValue = "");
        int GetOptionInt(string optionName, int defaultValue = 0);
        bool HasEntitlement(string name);
    }

    /// <summary>
    /// None means Load has not run yet.
    /// </summary>
    public enum LicenseStatusEnum
    {
        None,
        /// <summary>
        /// Set when any check in Load fails; the reason is kept in LicenseStatusDetails.
        /// </summary>
        Error,
        Success
    }
}
