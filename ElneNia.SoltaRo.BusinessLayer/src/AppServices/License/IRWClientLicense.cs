/*
 * Declares read-only client license state: whether a key is present and access is allowed, contact
 * details, validity, update and warning messages, the distribution recipient allowance with its
 * limit flag and count, and the license type.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License
{
    public interface IRWClientLicense
    {
        bool HasLicenseKey { get; }

        bool AllowAccess { get; }

        string? LicenseKey { get; }

        string? ContactName { get; }

        string? ContactCompany { get; }

        string? ContactEmail { get; }

        string? LicenseValidityMessage { get; }

        string? UpdateLicenseMessage { get; }

        string? ValidityWarningMessage { get; }

        bool IsDistributionRecipientsAllowed { get; }

        bool IsDistributionRecipientsLimited { get; }

        int DistributionRecipientsLimitCount { get; }

        SoltaRoLicenseTypeEnum SoltaRoLicenseType { get; }
    }
}
