/*
 * Holds shared constants for the tenant database: field length caps, a default time zone name and
 * the settings schema name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    /// <summary>
    /// Constant variables shared across classes.
    /// </summary>
    public static class DataConstants
    {
        public const int NameMaxLength = 300;

        public const int GuidFieldMaxLength = 75;

        public const int DescriptionMaxLength = 500;

        public const int EmailAddressMaxLength = 256;

        public const int TimezoneMaxLength = 50;

        /// <summary>
        /// Ten characters, within the 50 allowed by TimezoneMaxLength.
        /// </summary>
        public const string DefaultTimeZoneName = "US/Eastern";

        public const string ApplicationSettingsSchemaName = "settings";
    }
}
