/*
 * Dot takes the serialized name FULL_STOP from its EnumMember attribute; None is zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum DecimalMarker
{
    None,
    Comma,
    [System.Runtime.Serialization.EnumMember(Value = "FULL_STOP")]
    Dot
}
