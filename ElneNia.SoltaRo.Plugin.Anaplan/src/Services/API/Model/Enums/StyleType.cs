using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

/// <summary>
/// Lists row styles: Normal as the zero default, then three heading levels and three summary
/// levels.
/// </summary>
public enum StyleType
{
    Normal,
    Heading1,
    Heading2,
    Heading3,
    Summary1,
    Summary2,
    Summary3
}
