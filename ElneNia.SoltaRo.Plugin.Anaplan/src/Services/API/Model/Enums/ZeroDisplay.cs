/*
 * Lists how zero is shown: as zero, as a hyphen or as blank, with None as the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum ZeroDisplay
{
    None,
    Zero,
    Hyphen,
    Blank
}
