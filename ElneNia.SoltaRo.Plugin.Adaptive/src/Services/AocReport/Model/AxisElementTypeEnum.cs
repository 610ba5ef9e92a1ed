/*
 * Axis element kinds MetaData and Label, with None as zero.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

public enum AxisElementTypeEnum
{
    None = 0,
    MetaData,
    Label,
}
