/*
 * Reads a PowerPoint shape's alternative text as a link to an Excel range. The first line names
 * the workbook and the second the sheet. For shapes that are not auto shapes, a third line gives a
 * cell address, and any remaining lines are free-form flags. Parse builds the link and sets the
 * copy-format and sort flags. ParseAdditionalForTextBoxName can then take the first flag line as a
 * text-box name and remove it, and GetFitToFrameType reads the sizing flags together with a
 * job-level setting.
 */
using Aspose.Cells;
using Aspose.Slides;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

public class PowerPointExcelLink
{
    public enum FitToFrameType
    {
        FitToFrame,
        FitToHeight,
        FitToWidth
    }

    public static PowerPointExcelLink Parse(IShape shape)
    {
        var alt = shape.AlternativeText;
        var link = new PowerPointExcelLink();

        // Lines are split on LF, with CR removed and each line trimmed, so Windows and Unix line
        // endings give the same values; fewer than two lines means the text is not a link, and
        // null is returned.
        var lines = alt.Split('\n').Select(x => x.Replace("\r", "").Trim()).ToList();
        if (lines.Count < 2)
            return null;

        link.ExcelFileName = lines[0];
        link.SheetName = lines[1];

        if (shape is IAutoShape)
        {
            link.Additional = lines.Skip(2).ToList();
        }
        else
        {
            // For example, on a picture the lines "Sales", "Summary", "B2:D10", "copyformat" give
            // CellAddress "B2:D10" and Additional ["copyformat"]; with only two lines CellAddress
            // is null and Additional is empty.
            link.CellAddress = lines.Skip(2).FirstOrDefault();
            link.Additional = lines.Skip(3).ToList();
        }

        // Flags match whole lines case-insensitively; both are fixed here, so a later
        // ParseAdditionalForTextBoxName does not change them.
        link.CopyFormat = link.Additional?.Any(x => x.ToLower().Trim() == "copyformat") ?? false;
        link.UseForSort = link.Additional?.Any(x => x.ToLower().Trim() == "useforsort") ?? false;

        return link;
    }

    /// <summary>
    /// Determines how the linked item is fitted to its frame, from the "fittoframe", "maintainaspect", "fittoheight"
    /// and "fittowidth" flags in the additional alt-text lines together with the job/group maintain-aspect setting.
    /// </summary>
    /// <param name="maintainAspectJobSetting">The job/group maintain-aspect setting.</param>
    /// <returns>The fit-to-frame type to apply.</returns>
    public PowerPointExcelLink.FitToFrameType GetFitToFrameType(bool maintainAspectJobSetting = true)
    {
        var fitToFrame = Additional?.Any(x => x.ToLower().Trim() == "fittoframe") ?? false;
        var maintainAspectRatio = Additional?.Any(x => x.ToLower().Trim() == "maintainaspect") ?? false;
        var fitToHeight = Additional?.Any(x => x.ToLower().Trim() == "fittoheight") ?? false;
        var fitToWidth = Additional?.Any(x => x.ToLower().Trim() == "fittowidth") ?? false;

        // Checks run in priority order. Fittoframe with maintainaspect defers to the job setting
        // (true gives FitToWidth). Fittoframe alone beats any height or width flag, and height
        // with width means FitToFrame. Maintainaspect alone always gives FitToWidth, and with no
        // flag the job setting decides.
        if(fitToFrame && maintainAspectRatio)
            return maintainAspectJobSetting ? PowerPointExcelLink.FitToFrameType.FitToWidth : PowerPointExcelLink.FitToFrameType.FitToFrame;

        if(fitToFrame)
            return PowerPointExcelLink.FitToFrameType.FitToFrame;

        if(fitToHeight && fitToWidth)
            return PowerPointExcelLink.FitToFrameType.FitToFrame;

        if(fitToHeight)
            return PowerPointExcelLink.FitToFrameType.FitToHeight;

        if(fitToWidth)
            return PowerPointExcelLink.FitToFrameType.FitToWidth;
        
        if(maintainAspectRatio)
            return PowerPointExcelLink.FitToFrameType.FitToWidth;
        
        return maintainAspectJobSetting ? PowerPointExcelLink.FitToFrameType.FitToWidth : PowerPointExcelLink.FitToFrameType.FitToFrame;
    }

    public bool ParseAdditionalForTextBoxName(Worksheet worksheet)
    {
        // Only the first additional line is tried; on a match it is removed so it is not later
        // read as a flag.
        var maybeText = Additional.FirstOrDefault("");
        if(worksheet.TextBoxes[maybeText] != null)
        {
            TextBoxName = maybeText;
            Additional.RemoveAt(0);
            return true;
        }

        return false;
    }
            
    public string FileAndSheetName => ExcelFileName + "." + SheetName;

    public string ExcelFileName { get; set; }
    public string SheetName { get; set; }
    public string CellAddress { get; set; }
        
    public string TextBoxName { get; set; }
        
    public bool CopyFormat { get; set; }
    public bool UseForSort { get; set; }
    public List<string> Additional { get; set; }
}
