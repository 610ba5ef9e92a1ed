/*
 * Defaults for a generic OIDC provider. The claim names are uid, email, roles and name, and there
 * are no scopes. All of these, including the authority, can be overridden by configuration.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc
{
    public class CustomOidcAuthenticationSettings : BaseOidcAuthenticationSettings
    {
        public override string Authority { get; set; } = "https://login.identityProvider.com/common";
        public override string UidClaim { get; set; } = "uid";
        public override string EmailClaim { get; set; } = "email";
        public override string RoleClaim { get; set; } = "roles";
        public override string NameClaim { get; set; } = "name";
        /// <summary>
        /// Empty unless configured.
        /// </summary>
        public override List<string> Scopes { get; set; } = new List<string>();
    }
}
