// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8
{
    /// <summary>
    /// Binds a set of role flags to one cube for a user.
    /// </summary>
    public class SoltaRoCubeRoleDto
    {
        
        public string CubeName { get; set; }
        /// <summary>
        /// A flags value: several permissions may be set at once.
        /// </summary>
        public SoltaRoRole Roles { get; set; }
    }
}
