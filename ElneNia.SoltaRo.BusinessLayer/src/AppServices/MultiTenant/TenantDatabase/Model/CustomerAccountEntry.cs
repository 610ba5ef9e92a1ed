/*
 * Builds a flat view of a customer account. The view covers region, web and function applications,
 * OIDC provider details, license state and user count. The constructor throws a plain Exception if
 * the web application, function application or region is missing. OIDC fields stay null when no
 * configuration exists. The license type string is read without regard to case, and license
 * enablement depends on that type. The parameterless constructor leaves every property at its
 * default. Clone makes a deep copy by round-tripping the public properties through Json.NET.
 * Mutating the copy therefore does not affect the original.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using AlmeFen.Client.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class CustomerAccountEntry
    {
        public CustomerAccountEntry()
        {
        }

        public CustomerAccountEntry(CustomerAccount customerAccount)
        {
            // These checks run before any field is set, so a partial entry is never produced.
            if (customerAccount.WebApplication == null)
                throw new Exception("Missing required WebApplication");

            if (customerAccount.FunctionApplication == null)
                throw new Exception("Missing required FunctionApplication");

            if (customerAccount.Region == null)
                throw new Exception("Missing required Region");

            Name = customerAccount.Name;
            CustomerId = customerAccount.CustomerId;
            // A missing SlaType navigation gives None.
            SlaType = customerAccount.SlaType?.Id ?? CustomerAccountSlaTypesEnum.None;
            RegionName = customerAccount.Region != null ? customerAccount.Region.Name : string.Empty;
            WebApplicationId = customerAccount.WebApplication != null ? customerAccount.WebApplication.ApplicationId : string.Empty;
            WebApplicationName = customerAccount.WebApplication != null ? customerAccount.WebApplication.Name : string.Empty;
            // The function application's id and name are exposed as the JobRigQueue fields.
            JobRigQueueId = customerAccount.FunctionApplication != null ? customerAccount.FunctionApplication.ApplicationId : string.Empty;
            JobRigQueueName = customerAccount.FunctionApplication != null ? customerAccount.FunctionApplication.Name : string.Empty;
            ProviderName = customerAccount.OidcConfiguration?.ProviderName;
            AuthTenantId = customerAccount.OidcConfiguration?.AuthTenantId;
            AccessEnabled = customerAccount.AccessEnabled;

            // Example: "Trial" becomes "trial" and maps to Trial. A null license type or one like
            // "Enterprise" maps to None.
            var licenseType = customerAccount.LicenseType?.ToLower();
            LicenseType = licenseType == "trial"
                ? LicenseTypeEnum.Trial
                : licenseType == "subscription"
                    ? LicenseTypeEnum.Subscription
                    : LicenseTypeEnum.None;

            // The account flag alone is not enough. An account with LicenseEnabled true but
            // license type None ends up with LicenseEnabled false.
            LicenseEnabled = customerAccount.LicenseEnabled && LicenseType != LicenseTypeEnum.None;
            LicenseKey = customerAccount.LicenseKey;
            UserCount = customerAccount.UserCount;
            WritebackEnabled = customerAccount.WritebackEnabled;
            // Keeps only the calendar date, with the time set to 00:00.
            LicenseExpirationDate = customerAccount.LicenseExpirationDate.Date;
        }

        public string Name { get; set; }
        public string CustomerId { get; set; }
        public CustomerAccountSlaTypesEnum SlaType { get; set; }
        public string RegionName { get; set; }
        public string WebApplicationId { get; set; }
        public string WebApplicationName { get; set; }
        public string? ProviderName { get; set; }
        public string? AuthTenantId { get; set; }
        public bool AccessEnabled { get; set; }
        public string JobRigQueueId { get; set; }
        public string JobRigQueueName { get; set; }
        public string LicenseKey { get; set; }
        public LicenseTypeEnum LicenseType { get; set; }
        public DateTime LicenseExpirationDate { get; set; }
        public bool LicenseEnabled { get; set; }
        public int UserCount { get; set; }
        public bool WritebackEnabled { get; set; }

        public CustomerAccountEntry Clone()
        {
            // Only members Json.NET serializes are copied. The parameterless constructor is what
            // deserialization starts from.
            return JsonConvert.DeserializeObject<CustomerAccountEntry>(JsonConvert.SerializeObject(this));
        }
    }
}
