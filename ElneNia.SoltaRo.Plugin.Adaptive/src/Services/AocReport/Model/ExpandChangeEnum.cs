/*
 * Names which axis changed on expand, Rows or Cols, or None.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

public enum ExpandChangeEnum
{
    None = 0,
    Rows,
    Cols,
}
