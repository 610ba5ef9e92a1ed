using Aspose.Pdf;
using Aspose.Pdf.Annotations;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;

/// <summary>
/// Represents an item of the PDF outline.
/// </summary>
public class OutlineItem
{
    /// <summary>
    /// Creates a new instance of the OutlineItem class from an outline item of an Aspose PDF.
    /// </summary>
    /// <param name="outlineItem">The Aspose outline item.</param>
    public OutlineItem(OutlineItemCollection outlineItem)
    {
        Title = outlineItem.Title;
        // Destinations other than XYZExplicitDestination, or none at all, give page -1, so two
        // such items still compare equal.
        PageNumber = (outlineItem.Destination as XYZExplicitDestination)?.PageNumber ?? -1;
        Depth = outlineItem.Level;
    }

    /// <summary>
    /// Outline title.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Page number pointed by the outline item.
    /// </summary>
    public int PageNumber { get; set; }

    /// <summary>
    /// Outline item's level in the PDF.
    /// </summary>
    public int Depth { get; set; }

    /// <summary>
    /// This text is the comparison key in PDFCompare, so changing its format changes what counts as
    /// a match.
    /// </summary>
    public override string ToString()
    {
        return $"Depth: {Depth} Page: {PageNumber} Title:{Title}";
    }
}
