using Aspose.Pdf;
using Aspose.Pdf.Annotations;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;

/// <summary>
/// PDF file comparer.
/// </summary>
public static class PDFCompare
{
    /// <summary>
    /// Compares two files. File A is the source for the comparison, file B must match file A.
    /// Compares all the outline items in the PDF files and their page numbers but nothing else.
    /// </summary>
    /// <remarks>It does not take into account the files general file note or file system properties.</remarks>
    /// <param name="expectedFile">File A, in this case, the source for the comparison.</param>
    /// <param name="outputFile">File B, in this case, file B must match file A.</param>
    /// <returns>A list of differences found in the PDF files content.</returns>
    public static List<string> Compare(Stream expectedFile, Stream outputFile)
    {
        var differences = new List<string>();
        var expectedPDF = new Document(expectedFile);
        var outputPDF = new Document(outputFile);

        var expectedOutlines = RecurseOutline(expectedPDF.Outlines);
        var outputOutlines = RecurseOutline(outputPDF.Outlines);

        // Outline items are compared through their text form, depth, page and title, not by object
        // identity.
        var expectedOutlinesDesc = expectedOutlines.Select(x => x.ToString()).ToList();
        var outputOutlinesDesc = outputOutlines.Select(x => x.ToString()).ToList();

        // ListCompareResult decides extra and missing items, so the order of items does not affect
        // the result here.
        var compareResult = new ListCompareResult(expectedOutlinesDesc, outputOutlinesDesc);

        differences.AddRange(compareResult.ExtraItems.Select(x => @"Outline item '" + x + @"' should not exist."));
        differences.AddRange(compareResult.MissingItems.Select(x => @"Outline item '" + x + @"' is missing."));

        return differences;
    }

    /// <summary>
    /// Recursively extract all outline items from an Aspose PDF file.
    /// </summary>
    /// <param name="rootOutlineItems">The root outlines for an Aspose PDF file.</param>
    /// <returns>A list of all outline items for the PDF file.</returns>
    public static List<OutlineItem> RecurseOutline(OutlineCollection rootOutlineItems)
    {
        var output = new List<OutlineItem>();

        foreach (OutlineItemCollection item in rootOutlineItems)
        {
            output.AddRange(RecurseOutline(item));
        }

        return output;
    }

    /// <summary>
    /// Recursively extract all outline items from an Aspose PDF outline item.
    /// </summary>
    /// <param name="outlineItems">The byroot outline item collection from an Aspose PDF.</param>
    /// <returns>A list of all outline items contained below the provided outline item.</returns>
    public static List<OutlineItem> RecurseOutline(OutlineItemCollection outlineItems)
    {
        var output = new List<OutlineItem>();

        output.Add(new OutlineItem(outlineItems));
        foreach (OutlineItemCollection item in outlineItems)
        {
            output.AddRange(RecurseOutline(item));
        }

        return output;
    }
}
