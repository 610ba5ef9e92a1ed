/*
 * Microsoft identity platform settings. The authority is built from TenantId, the user id comes
 * from the "oid" claim and the email from "preferred_username".
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Microsoft
{
    public class MicrosoftAuthenticationSettings : BaseOidcAuthenticationSettings
    {
        public override string Authority
        {
            get
            {
                return $"https://login.microsoftonline.com/{TenantId?.Trim()}/v2.0";
            }
            // Setter ignores its value, so the authority always follows TenantId.
            set { }
        }
        public override string UidClaim { get; set; } = "oid";
        public override string EmailClaim { get; set; } = "preferred_username";
        public override string RoleClaim { get; set; } = "roles";
        public override string NameClaim { get; set; } = "name";
        public override List<string> Scopes { get; set; } = new List<string>() { "user.read" };
    }
}
