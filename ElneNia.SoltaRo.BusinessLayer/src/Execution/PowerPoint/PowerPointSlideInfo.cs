/*
 * Decides whether a slide must be copied once per worksheet in a sheet set. Each shape's Excel
 * link is looked up in sheetMap under "file.sheet". A reference with more than one worksheet
 * instance marks the slide for replication with that count, so three instances give
 * CountSheetsToCreate 3. Shapes without a link, without a reference, or with a single instance are
 * ignored.
 */
using ElneNia.Utils.Static;
using Aspose.Slides;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

public class PowerPointSlideInfo
{
    public uint SourceSlideId { get; set; }
    public bool DoReplicate { get; set; } = false;
    public string ReplicationSheetSetId { get; set; }
    public int CountSheetsToCreate { get; set; }
    public ISlide Slide { get; set; }


    public PowerPointSlideInfo(ISlide slide, Dictionary<string, PowerPointExcelSheetReference> sheetMap)
    {
        Slide = slide;
        SourceSlideId = slide.SlideId;

        string key = string.Empty;

        foreach (IShape shape in slide.Shapes)
        {
            // Get the excel link
            PowerPointExcelLink link = PowerPointExcelLink.Parse(shape);
            if (link is null)
                continue;

            string linkKey = link.ExcelFileName + "." + link.SheetName;
            PowerPointExcelSheetReference sheetRef = sheetMap.GetValueOrNull(linkKey);
            if (sheetRef?.WorksheetInstances.Count > 1)
            {
                // There have been more than one sheets, so this slide 
                // needs to be replicated as many times as there are sheets in the set.
                if (!string.IsNullOrEmpty(ReplicationSheetSetId)
                    && ReplicationSheetSetId != sheetRef.SheetSetId)
                {
                    throw new Exception($"Unable to replicate slide #{slide.SlideNumber} for '{link.ExcelFileName}.{link.SheetName}' because it's already being replicated for '{key}'");
                }

                ReplicationSheetSetId = sheetRef.SheetSetId;
                key = link.ExcelFileName + "." + link.SheetName;

                // Set the Replication Information
                CountSheetsToCreate = sheetRef.WorksheetInstances.Count;
                DoReplicate = true;
            }
        }
    }
}
