/*
 * Named container for preview worksheets; the list starts empty and callers fill it.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;

public class PreviewWorksheetGroup
{
    public string Name { get; }

    public List<PreviewWorksheet> Worksheets { get; } = [];

    public PreviewWorksheetGroup(string name)
    {
        Name = name;
    }
}
