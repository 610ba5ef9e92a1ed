using Aspose.Slides;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

/// <summary>
/// Gives a slide a sort key from its position in the sheet order when it is tagged with a sheet
/// mapping.
/// </summary>
public class PowerPointSlideOrder
{
    public ISlide Slide { get; set; }
    public int SlideOrder { get; set; }
    public bool ExcelConnected { get; set; } = false;

    public PowerPointSlideOrder(ISlide slide, List<string> sheetOrder)
    {
        Slide = slide;

        string sheetMapTag = slide.CustomData.Tags["RW_SHEET_MAPPING"];

        // If a sheet mapping exists and it's contained in sheet order
        // set the slide order so that it appears in the correct place
        if (!string.IsNullOrEmpty(sheetMapTag) && sheetOrder.Contains(sheetMapTag))
        {
            // Untagged or unmatched slides keep SlideOrder 0 and ExcelConnected false, so callers
            // must check ExcelConnected before trusting the order.
            SlideOrder = sheetOrder.IndexOf(sheetMapTag);
            ExcelConnected = true;
        }
    }
}
