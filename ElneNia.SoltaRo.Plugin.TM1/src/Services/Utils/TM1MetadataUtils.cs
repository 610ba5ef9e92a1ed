using System.Collections.Generic;
using System.Text.RegularExpressions;
using ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils
{
    /// <summary>
    /// Turns the members that the TM1 REST API returns into the plugin's metadata models.
    /// </summary>
    public static class TM1MetadataUtils
    {
        private static readonly Regex BracketedPart = new Regex(@"\[((?:[^\]]|\]\])*)\]", RegexOptions.Compiled);

        /// <summary>
        /// "[dim].[hier].[elem]" or "[dim].[elem]" (hierarchy named as the dimension); anything
        /// else gives null.
        /// </summary>
        public static TupleMemberInfo GetTupleMemberFromMdxUniqueName(string uniqueName)
        {
            if (string.IsNullOrWhiteSpace(uniqueName)) return null;
            var parts = new List<string>();
            foreach (Match m in BracketedPart.Matches(uniqueName))
                parts.Add(m.Groups[1].Value.Replace("]]", "]"));

            return parts.Count switch
            {
                2 => new TupleMemberInfo(parts[0], parts[0], parts[1]),
                3 => new TupleMemberInfo(parts[0], parts[1], parts[2]),
                _ => null
            };
        }

        /// <summary>
        /// Element details of one axis member. A member that stands for a temporary rollup (a
        /// calculated member of an active form) takes the name of the element it refers to from
        /// rollupMappings; alias names the attribute shown as DisplayName.
        /// </summary>
        public static ElementInfo GetElementInfoFromTupleMember(this ITupleMember member, string dimension, CustomRollupMappings rollupMappings,
            bool expandAbove, string alias = null)
        {
            var element = member.Element;
            var attributes = element?.AttributeValues ?? new Dictionary<string, object>();
            var name = element?.Name ?? member.Name;
            if (rollupMappings != null && dimension != null)
                name = rollupMappings.GetRollupMapping(dimension, member.Name) ?? name;

            var info = new ElementInfo
            {
                Ordinal = member.Ordinal,
                Index = element?.Index ?? 0,
                Name = name,
                UniqueName = member.UniqueName,
                Level = element?.Level ?? 0,
                Attributes = attributes,
                BaseType = element?.Type switch
                {
                    ElementType.Consolidated => PAMemberTypes.Consolidated,
                    ElementType.String => PAMemberTypes.String,
                    _ => PAMemberTypes.Simple
                },
                SetType = (PATupleMemberTypes)(int)member.Type
            };

            info.DisplayName = !string.IsNullOrEmpty(alias) && attributes.TryGetValue(alias, out var aliasValue) && !string.IsNullOrEmpty(aliasValue?.ToString())
                ? aliasValue.ToString()
                : info.Name;

            info.UpdateFromDisplayInfo(expandAbove ? member.RawDisplayInfoAbove : member.RawDisplayInfo);
            return info;
        }
    }
}
