/*
 * Kinds of API parameter, serialized by Newtonsoft as the lowercase EnumMember strings. Their
 * numbers follow member order, from None = 0 to Adaptive = 6, so inserting a member shifts the
 * numbers of every member after it.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.API
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum ApiParameterTypeEnum
    {
        None,
        [EnumMember(Value = "list")]
        List,
        [EnumMember(Value = "subset")]
        Subset,
        [EnumMember(Value = "mdx")]
        Mdx,
        [EnumMember(Value = "mdxrepeater")]
        MdxRepeater,
        [EnumMember(Value = "sql")]
        Sql,
        [EnumMember(Value = "adaptive")]
        Adaptive,
        // Names the plugins use for the same types; None is the invalid type.
        Invalid = None,
        /// <summary>
        /// Each alias shares its target's number, so the two names compare equal and cannot both
        /// appear as case labels in one switch.
        /// </summary>
        ListValueModel = List,
        SQLQuery = Sql,
        MDX = Mdx,
        AIValue = Adaptive
    }
}
