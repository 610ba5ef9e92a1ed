/*
 * Google OIDC settings with a fixed authority, the "sub" claim as the user id, and the openid,
 * profile and email scopes.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Google
{
    public class GoogleAuthenticationSettings : BaseOidcAuthenticationSettings
    {
        public override string Authority
        {
            get
            {
                return "https://accounts.google.com";
            }
            // Assigned values are discarded, so configuration can never change the Google
            // authority URL.
            set { }
        }
        public override string UidClaim { get; set; } = "sub";
        public override string EmailClaim { get; set; } = "email";        
        public override string RoleClaim { get; set; } = "roles";        
        public override string NameClaim { get; set; } = "name";
        public override List<string> Scopes { get; set; } = new List<string>() { "openid", "profile", "email" };
    }
}
