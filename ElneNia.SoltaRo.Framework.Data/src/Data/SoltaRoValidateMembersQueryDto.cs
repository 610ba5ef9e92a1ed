using System.Collections.Generic;

namespace ElneNia.SoltaRo.Framework.Data.Data
{
    /// <summary>
    /// A request to validate cube dimension members, with whether attributes come back and whether
    /// the members are also checked against the cube configuration.
    /// </summary>
    public class SoltaRoValidateMembersQueryDto
    {
        public List<SoltaRoValidateMemberQueryDto> MembersToValidate { get; set; }
        public bool IncludeAttributes { get; set; }
        public bool ValidateAgainstSoltaRoConfig { get; set; }
    }
}
