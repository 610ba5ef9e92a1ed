/*
 * Describes a calculated member for MDX: a MemberInfo naming the dimension, hierarchy and member,
 * plus the MDX expression that defines it. A new GUID string serves as the internal identifier.
 * The subset constructor builds its own expression by wrapping tm1subsettoset in aggregate.
 */
using System;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class UserDefinedCalc
    {
        /// <summary>
        /// Field initializers run before either constructor body, so the constructors can already
        /// pass this value to MemberInfo.
        /// </summary>
        public string InternalId { get; } = Guid.NewGuid().ToString();

        public UserDefinedCalc(string dimensionName, string hierarchyName, string memberName, string expression)
        {
            // MemberInfo takes the display name before the member name, so the given name becomes
            // MemberDisplayName and InternalId becomes MemberName, which makes Mun end in the
            // GUID.
            Member = new MemberInfo(dimensionName, hierarchyName, memberName, InternalId);
            Expression = expression;
        }

        /// <summary>
        /// For Subset UDA
        /// </summary>
        public UserDefinedCalc(string dimensionName, string hierarchyName, string subsetName, bool? isPrivate = null)
        {
            Member = new MemberInfo(dimensionName, hierarchyName, subsetName, InternalId);

            // DimensionName and HierarchyName read through Member, so Member must be assigned
            // first. A true isPrivate adds 'private' as a third argument, false adds 'public', and
            // null leaves it out.
            Expression = isPrivate != null
                ? $"aggregate(tm1subsettoset([{DimensionName?.EncodeBracketedObjectNameForMdx()}].[{HierarchyName?.EncodeBracketedObjectNameForMdx()}],'{subsetName?.EncodeBracketedObjectNameForMdx()}', '{(isPrivate.Value ? "private" : "public")}'))"
                : $"aggregate(tm1subsettoset([{DimensionName?.EncodeBracketedObjectNameForMdx()}].[{HierarchyName?.EncodeBracketedObjectNameForMdx()}],'{subsetName?.EncodeBracketedObjectNameForMdx()}'))";
        }

        #region Public methods

        public MemberInfo Member { get; }

        public string DimensionName => Member.DimensionName;

        public string HierarchyName => Member.HierarchyName;

        public string MemberName => Member.MemberName;

        /// <summary>
        /// MUN stands for "Member Unique Name"
        /// </summary>
        public string Mun => Member.Mun;

        /// <summary>
        /// The expression text
        /// </summary>
        public string Expression { get; }

        /// <summary>
        /// MUN with form UdaForSubset.[BI.Reporting.HostTools.TM1Utils].[62268e42-1293-447e-9582-b3057dd5d506]
        /// </summary>
        public string InternalMun =>
            $"[{DimensionName?.EncodeBracketedObjectNameForMdx()}].[{HierarchyName?.EncodeBracketedObjectNameForMdx()}].[{InternalId}]";

        /// <summary>
        /// Indicate if the UDA definition is wrong
        /// </summary>
        public bool IsError => Member.IsError ||
                               string.IsNullOrWhiteSpace(Expression);

        #endregion
    }
}
