/*
 * Sheet kinds Standard, Modeled and Cube, with None at zero.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportSheets.Response;

public enum AISheetType
{
    None = 0,
    Standard,
    Modeled,
    Cube,
}
