/*
 * Holds a user's identity values from claims as strings: UID, user name, first and last name,
 * email and tenant id. CustomerUser keeps one as LastKnownClaims.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class LastKnownClaims : ILastKnownClaims
    {
        public string UID { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string TenantId { get; set; }
    }
}
