/*
 * Base record holding a dimension name, member name, display name and two flags. The account
 * member type inherits all of these.
 */
namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoMemberDto
    {
        public string DimensionName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsLeaf { get; set; }

        public bool IsValid { get; set; }
    }
}
