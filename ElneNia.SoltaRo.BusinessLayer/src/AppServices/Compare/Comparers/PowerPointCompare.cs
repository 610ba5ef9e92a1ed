using ElneNia.Utils.Static.LinqExtensions;

using Aspose.Pdf;
using Aspose.Slides;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;

/// <summary>
/// PowerPoint Comparer
/// </summary>
public static class PowerPointCompare
{
    /// <summary>
    /// Compares two power point files. File A is the source for the comparison, file B must match file A.
    /// </summary>
    /// <param name="expectedFile">File A, the source for the comparison.</param>
    /// <param name="outputFile">File B, the output that must match File A.</param>
    /// <returns>A list of differences found between the two power point files.</returns>
    public static List<string> Compare(Stream expectedFile, Stream outputFile)
    {
        var differences = new List<string>();

        var expectedPPT = new Presentation(expectedFile);
        var outputPPT = new Presentation(outputFile);

        // A different slide count stops the comparison at once, because slides are matched by
        // position.
        if (expectedPPT.Slides.Count != outputPPT.Slides.Count)
        {
            differences.Add($"Slide count does not match. Expected {expectedPPT.Slides.Count} Actual {outputPPT.Slides.Count}");
            return differences;
        }

        // Holds one based slide numbers; each slide is added at most once, because every mismatch
        // breaks or continues out of that slide.
        var slideDifference = new List<int>();

        for (var i = 0; i < expectedPPT.Slides.Count; i++)
        {
            var expectedSlide = expectedPPT.Slides[i];
            var outputSlide = outputPPT.Slides[i];

            if (expectedSlide.Shapes.Count != outputSlide.Shapes.Count)
            {
                slideDifference.Add(i + 1);
                continue;
            }

            for (var j = 0; j < expectedSlide.Shapes.Count; j++)
            {
                var expectedShape = expectedSlide.Shapes[j];
                var outputShape = outputSlide.Shapes[j];

                // Shapes are paired by index, so reordered shapes count as a mismatch; shape kinds
                // other than these three are not compared at all.
                if (expectedShape is IAutoShape && outputShape is not IAutoShape
                    || expectedShape is ITable && outputShape is not ITable
                    || expectedShape is PictureFrame && outputShape is not PictureFrame)
                {
                    slideDifference.Add(i + 1);
                    break;
                }

                if (expectedShape is IAutoShape expectedAutoShape &&
                    outputShape is IAutoShape outputAutoShape)
                {
                    if (expectedAutoShape.TextFrame.Text != outputAutoShape.TextFrame.Text)
                    {
                        slideDifference.Add(i + 1);
                        break;
                    }

                    continue;
                }

                if (expectedShape is ITable expectedTable && outputShape is ITable outputTable)
                {
                    if (expectedTable.Columns.Count != outputTable.Columns.Count ||
                        expectedTable.Rows.Count != outputTable.Rows.Count)
                    {
                        slideDifference.Add(i + 1);
                        break;
                    }

                    // Cells are joined column by column with a | separator, so text moved across a
                    // cell boundary still differs.
                    var expectedTableAsText = string.Empty;
                    var outputTableAsText = string.Empty;
                    for (var c = 0; c < expectedTable.Columns.Count; c++)
                    {
                        for (var r = 0; r < expectedTable.Rows.Count; r++)
                        {
                            expectedTableAsText = expectedTableAsText + expectedTable[c, r].TextFrame.Text + "|";
                            outputTableAsText = outputTableAsText + outputTable[c, r].TextFrame.Text + "|";
                        }
                    }

                    if (expectedTableAsText != outputTableAsText)
                    {
                        slideDifference.Add(i + 1);
                        break;
                    }

                    continue;
                }

                if (expectedShape is PictureFrame expectedPictureFrame &&
                    outputShape is PictureFrame outputPictureFrame)
                {
                    // Pictures are compared by width only; image content and height are not
                    // checked.
                    if (expectedPictureFrame.Width != outputPictureFrame.Width)
                    {
                        slideDifference.Add(i + 1);
                        break;
                    }
                }
            }
        }

        if (slideDifference.Any())
        {
            differences.Add($"The following slide numbers do not match: {slideDifference.ToDelimitedList(", ")}");
        }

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
