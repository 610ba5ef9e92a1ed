/*
 * Dot takes the serialized name FULL_STOP from EnumMember; None is the zero value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum ThousandsMarker
{
    None,
    Comma,
    [System.Runtime.Serialization.EnumMember(Value = "FULL_STOP")]
    Dot,
    Space
}
