/*
 * None, the zero value, takes the serialized name "Not Applicable", with a space, from its
 * EnumMember attribute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum TimespanType
{
    [System.Runtime.Serialization.EnumMember(Value = "Not Applicable")]
    None,
    Day,
    Week,
    Month,
    Quarter,
    HalfYear,
    Year
}
