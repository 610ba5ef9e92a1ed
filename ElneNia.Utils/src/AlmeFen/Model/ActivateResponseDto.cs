/*
 * Carries an activation result, which LicenseDto's constructor turns into a license; Success,
 * ErrorMessage and ErrorType are not copied into it.
 */
using System;
using System.Collections.Generic;

namespace AlmeFen.Client.Model
{
    /// <summary>
    /// SupportEnd maps to Expiration, and Expires maps to DataValidUntil. LicenseTypeName is wire
    /// text.
    /// </summary>
    public class ActivateResponseDto
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorType { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseCode { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive texts Perpetual, Subscription and Trial are mapped; any
        /// other text leaves the license type at its enum default.
        /// </summary>
        public string LicenseTypeName { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public DateTime SupportEnd { get; set; }
        public List<LicenseMetasDto> Options { get; set; }
        public List<AccessEntitlementsDto> Entitlements { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactCompany { get; set; }
        public string ContactPhone { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Load compares this with the current machine's hash unless the license is an enterprise
        /// file.
        /// </summary>
        public string MachineHash { get; set; }
        public DateTime Expires { get; set; }
        public bool IsEnterpriseFile { get; set; }
    }
}
