/*
 * Grants one cube, by name, a combination of SoltaRoRole flags.
 */
using ElneNia.SoltaRo.Framework.Data.Configuration;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Security
{
    public class SoltaRoCubeRoleDto
    {
        
        public string CubeName { get; set; }
        public SoltaRoRole Roles { get; set; }
    }
}
