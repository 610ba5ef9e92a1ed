/*
 * Builds a flat view of a customer user: registration email, last-known identity claims, access
 * and license flags, role, and the owning customer's OIDC configuration. Missing claims and a
 * missing OIDC configuration are replaced with newly constructed objects, so the constructor never
 * leaves CustomerAccountOidcConfiguration null. CustomerAccount must be loaded. Clone copies
 * through JSON, so the nested OIDC configuration is duplicated as well, not shared with the
 * original.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class CustomerUserEntry
    {
        public CustomerUserEntry()
        {
        }

        public CustomerUserEntry(CustomerUser customerUser)
        {
            RegistrationEmail = customerUser.RegistrationEmail;

            // With no stored claims, the LastKnown fields take the defaults of a new
            // LastKnownClaims instead of throwing.
            var lastKnown = customerUser.LastKnownClaims ?? new LastKnownClaims();
            LastKnownUID = lastKnown.UID;
            LastKnownUserName = lastKnown.UserName;
            LastKnownFirstName = lastKnown.FirstName;
            LastKnownLastName = lastKnown.LastName;
            LastKnownEmail = lastKnown.Email;
            LastKnownTenantId = lastKnown.TenantId;

            AccessEnabled = customerUser.AccessEnabled;
            LicenseType = customerUser.LicenseTypeId;
            RoleType = customerUser.RoleTypeId;
            // Requires the CustomerAccount navigation to be loaded. It is not null-checked.
            CustomerId = customerUser.CustomerAccount.CustomerId;

            // Substitutes a freshly constructed configuration so callers can read this property
            // without a null check.
            CustomerAccountOidcConfiguration = customerUser.CustomerAccount.OidcConfiguration ?? new OidcConfiguration("");
        }


        public string RegistrationEmail { get; set; }
        public string? LastKnownUID { get; set; }
        public string LastKnownUserName { get; set; }
        public string LastKnownFirstName { get; set; }
        public string LastKnownLastName { get; set; }
        public string LastKnownEmail { get; set; }
        public string LastKnownTenantId { get; set; }
        public bool AccessEnabled { get; set; }
        public CustomerUserLicenseTypesEnum LicenseType { get; set; }
        public CustomerUserRoleTypesEnum RoleType { get; set; }
        public string CustomerId { get; set; }

        public OidcConfiguration CustomerAccountOidcConfiguration { get; set; }

        public CustomerUserEntry Clone()
        {
            // Round-trips through Json.NET, starting from the parameterless constructor.
            return JsonConvert.DeserializeObject<CustomerUserEntry>(JsonConvert.SerializeObject(this));
        }
    }
}
