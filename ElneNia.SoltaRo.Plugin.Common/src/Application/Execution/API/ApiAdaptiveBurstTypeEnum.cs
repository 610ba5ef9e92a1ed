/*
 * Burst type for adaptive API parameters, written as JSON strings by Newtonsoft's
 * StringEnumConverter using each member's EnumMember value.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.API
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum ApiAdaptiveBurstTypeEnum
    {
        None,
        [EnumMember(Value = "list")]
        List,
        [EnumMember(Value = "attribute")]
        Attribute
    }
}
