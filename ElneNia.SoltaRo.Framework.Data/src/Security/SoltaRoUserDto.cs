/*
 * Describes a user: names for the application, OLAP and relational accounts, email, administrator
 * and active flags, and per-cube role grants.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Security
{
    public class SoltaRoUserDto
    {
        public string SoltaRoUserName { get; set; }
        public string DisplayName { get; set; }
        public string OLAPUserName { get; set; }
        public string RelationalUserName { get; set; }
        public string EmailAddress { get; set; }
        public bool IsSoltaRoAdministrator { get; set; }
        public bool OLAPAccountExists { get; set; }
        public bool IsOLAPAdministrator { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Not initialized, so it stays null until assigned.
        /// </summary>
        public List<SoltaRoCubeRoleDto> Roles { get; set; }
    }
}
