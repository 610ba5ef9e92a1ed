using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class MemberInfo
    {
        /// <summary>
        /// The display name comes before the internal member name here, which is the reverse of the
        /// property order.
        /// </summary>
        public MemberInfo(string dimensionName, string hierarchyName, string memberDisplayName, string memberName)
        {
            DimensionName = dimensionName;
            HierarchyName = hierarchyName;
            MemberName = memberName;
            MemberDisplayName = memberDisplayName;
        }

        public string DimensionName { get; }
        public string HierarchyName { get; }

        /// <summary>
        /// Internal name of a member
        /// </summary>
        public string MemberName { get; }

        /// <summary>
        /// Name visible to a user (if an alias or other attribute is defined, displayed name will differ from member name)
        /// </summary>
        public string MemberDisplayName { get; }

        /// <summary>
        /// MUN stands for Member Unique Name
        /// </summary>
        public string Mun =>
            $"[{DimensionName?.EncodeBracketedObjectNameForMdx()}].[{HierarchyName?.EncodeBracketedObjectNameForMdx()}].[{MemberName?.EncodeBracketedObjectNameForMdx()}]";

        /// <summary>
        /// Only the three names that make up the MUN are checked. An empty display name is not an
        /// error.
        /// </summary>
        public bool IsError => string.IsNullOrWhiteSpace(DimensionName) || string.IsNullOrWhiteSpace(HierarchyName)
                                                                       || string.IsNullOrWhiteSpace(MemberName);
    }
}
