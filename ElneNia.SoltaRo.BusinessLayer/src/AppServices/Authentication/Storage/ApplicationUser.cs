/*
 * Identity user record that adds a UID, serializable metadata, last-login time and a
 * password-expired flag to the framework's IdentityUser. Access fields such as Enabled, admin
 * status and workspace lists carry JsonIgnore, so Newtonsoft skips them when writing and reading
 * JSON.
 */
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Collections.Generic;


namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage
{
    public class ApplicationUser : IdentityUser, IApplicationUser
    {
        public string UID { get; set; }
		public SerializableMetadataModel Metadata { get; set; } = new SerializableMetadataModel();
        public System.DateTime LastLoginTimeStampUtc { get; set; }
        public bool PasswordExpired { get; set; }

        /// <summary>
        /// Every property from here down is JsonIgnore, so none of them round-trips through a JSON
        /// copy of the user.
        /// </summary>
        [JsonIgnore]
        public bool Enabled { get; set; }
        [JsonIgnore]
        public bool IsAdmin { get; set; }
        [JsonIgnore]
        public bool IsSoltaRoUser { get; set; }
        [JsonIgnore]
        public List<string> WorkspaceUserAccess { get; set; } = new List<string>();
        [JsonIgnore]
        public List<string> WorkspaceAdminAccess { get; set; } = new List<string>();
        [JsonIgnore]
        public string MappedPAUserId { get; set; }
        [JsonIgnore]
        public string MappedSqlUserId { get; set; }
    }
}
