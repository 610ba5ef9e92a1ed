/*
 * Display type for adaptive API parameters, serialized by Newtonsoft as strings taken from the
 * EnumMember values.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.API
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum ApiAdaptiveDisplayTypeEnum
    {
        /// <summary>
        /// None has no EnumMember, so it is written as its plain name "None". It is also the enum's
        /// default value 0.
        /// </summary>
        None,
        [EnumMember(Value = "details")]
        Details,
        [EnumMember(Value = "consolidation")]
        Consolidation,
        [EnumMember(Value = "detailsAndConsolidation")]
        DetailsAndConsolidation
    }
}
