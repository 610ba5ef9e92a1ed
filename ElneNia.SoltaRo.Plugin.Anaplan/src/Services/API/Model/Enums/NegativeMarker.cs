/*
 * MinusSign takes the serialized name Minus_Sign from its EnumMember attribute; None is zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum NegativeMarker
{
    None,
    [System.Runtime.Serialization.EnumMember(Value = "Minus_Sign")]
    MinusSign,
    Parentheses
}
