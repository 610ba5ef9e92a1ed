/*
 * Settings for the authentication type and JWT issuing: signing key, issuer, audience and token
 * lifetime.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage
{
    public class AuthenticationSettings
    {
        public AuthenticationType AuthenticationType { get; set; }

        public string JwtSecurityKey { get; set; } = "PLACEHOLDER_JWT_SECURITY_KEY_REPLACE_WITH_A_RANDOM_SECRET_OF_64_CHARS";

        public string JwtIssuer { get; set; } = "https://localhost";

        public string JwtAudience { get; set; } = "https://localhost";

        /// <summary>
        /// Lifetime in whole days, one by default.
        /// </summary>
        public int JwtExpiryDays { get; set; } = 1;
    }
}
