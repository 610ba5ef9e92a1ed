/*
 * Older IdentityUser shape that keeps its own admin and enabled flags, a tenant id, metadata and a
 * UID as plain properties, with Email and UserName overridden.
 */
using Microsoft.AspNetCore.Identity;
using System;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage
{

    public class LegacyApplicationUser : IdentityUser
    {
        public override string Email { get; set; }
        public bool IsAdmin { get; set; }
        public bool Enabled { get; set; }
        public DateTime LastLoginTimeStampUtc { get; set; }
        public override string UserName { get; set; }
        public bool PasswordExpired { get; set; }
        /// <summary>
        /// Only this user shape has a tenant id.
        /// </summary>
        public string TenantId { get; set; }
        public SerializableMetadataModel Metadata { get; set; } = new SerializableMetadataModel();
        public string UID { get; set; }
    }
}
