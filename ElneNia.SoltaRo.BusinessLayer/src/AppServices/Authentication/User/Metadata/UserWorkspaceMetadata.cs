/*
 * Workspace preferences kept in a user's serializable metadata: the active and contribution
 * workspace ids and the preferred user type.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Metadata
{
    public class UserWorkspaceMetadata : ISerializableType
    {
        /// <summary>
        /// Returns the fixed text "UserWorkspaceMetadata", whatever the runtime type.
        /// </summary>
        public string SerializedName
        {
            get
            {
                return nameof(UserWorkspaceMetadata);
            }
        }

        public string ActiveWorkspaceId { get; set; }
        public string ContributionWorkspaceId { get; set; }

        public UserTypeEnum PreferredUserType { get; set; }
    }
}
