/*
 * Shared OIDC provider settings, where subclasses supply the authority, claim names and scopes.
 * The client secret is held only in encrypted form, and the claim names are used to turn a
 * signed-in ClaimsPrincipal into a UserInfoSettings.
 */
using System.Security.Claims;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.Oidc;
using ElneNia.Utils.Static.Security;
using Newtonsoft.Json;
using System.Linq;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc
{
    public abstract class BaseOidcAuthenticationSettings : IOidcAuthenticationSettings
    {
        public abstract string Authority { get; set; }
        public abstract string UidClaim { get; set; }
        public abstract string EmailClaim { get; set; }
        public abstract string RoleClaim { get; set; }
        public abstract string NameClaim { get; set; }
        public abstract List<string> Scopes { get; set; }

        public string ClientId { get; set; }
        public string TenantId { get; set; }        
        public string EncryptedClientSecret { get; set; } = string.Empty;
        /// <summary>
        /// Getter decrypts EncryptedClientSecret and setter encrypts into it. An empty or null
        /// value is stored as an empty string and is returned without decryption.
        /// </summary>
        [JsonIgnore]
        public string ClientSecret
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedClientSecret))
                {
                    return AesSecurity.Decrypt(EncryptedClientSecret);
                }
                return EncryptedClientSecret;
            }
            set
            {
                EncryptedClientSecret = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
            }
        }
        /// <summary>
        /// Matches claim types to the configured names without regard to case, because both sides
        /// are lowercased. For example, with EmailClaim "email" a claim of type "Email" matches.
        /// Uid, email and name take the first match, and roles take every match. Name falls back to
        /// the email when NameClaim is unset or no claim matches. An unset EmailClaim throws before
        /// any lookup.
        /// </summary>
        public UserInfoSettings GetUserSettingsFromClaims(ClaimsPrincipal claimsPrincipal)
        {
            if (string.IsNullOrEmpty(EmailClaim))
            {
                throw new Exception($"Missing required email claim configuration");
            }
            var uid = claimsPrincipal.Claims.FirstOrDefault(x => x.Type.ToLower() == UidClaim.ToLower())?.Value ?? string.Empty;
            var email = claimsPrincipal.Claims.FirstOrDefault(x => x.Type.ToLower() == EmailClaim.ToLower())?.Value ?? string.Empty;
            var roles = new List<string>();
            if (!string.IsNullOrEmpty(RoleClaim))
            {
                roles = claimsPrincipal.Claims.Where(x => x.Type.ToLower() == RoleClaim.ToLower()).Select(x => x.Value).ToList();
            }
            string name = email;
            if (!string.IsNullOrEmpty(NameClaim))
            {
                name = claimsPrincipal.Claims.FirstOrDefault(x => x.Type.ToLower() == NameClaim.ToLower())?.Value ?? email;
            }


            // Missing claims are only checked after every lookup has run, so a missing uid is
            // reported before a missing email.
            if (string.IsNullOrEmpty(uid))
            {
                throw new Exception("Missing required uid/oid claim");
            }
            if (string.IsNullOrEmpty(email))
            {
                throw new Exception("Missing required email claim");
            }
            return new UserInfoSettings()
            {
                Uid = uid,
                Name = name,
                EmailAddress = email,
                Roles = roles
            };
        }

        /// <summary>
        /// Reads ClientSecret, so the stored secret is decrypted as part of the check.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(ClientSecret))
            {
                throw new Exception("ClientId and ClientSecret settings are required");
            }
        }
    }
}
