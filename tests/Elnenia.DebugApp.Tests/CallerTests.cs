/*
 * Exercises three document libraries in the ways the report engine relies on them. Aspose.Cells
 * calculation gets a custom AbstractCalculationEngine that answers DBRW while other formulas still
 * calculate. A one-shape PowerPoint file built with the Open XML SDK is edited in Aspose.Slides by
 * splitting its text run into portions and filling the placeholder portion. Two PdfSharp documents
 * are concatenated by Aspose.Pdf, given nested bookmarks and page number stamps, then saved. Each
 * test reads its result back after saving or recalculating, so the asserts check what persists.
 */
using Aspose.Cells;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Elnenia.DebugApp.Tests;

/// <summary>
/// The stand-ins as the report engine uses them: a custom
/// calculation engine answering its own function, a PowerPoint placeholder replaced in a portion, and
/// a PDF merge with bookmarks.
/// </summary>
public class CallerTests
{
    /// <summary>Claims DBRW the way the report engine's evaluator does and answers from its arguments.</summary>
    private class CubeEngine : AbstractCalculationEngine
    {
        /// <summary>
        /// Records each DBRW call as cell:cube:element:argument text, so the test can check that
        /// only B1 reached the engine and with which arguments.
        /// </summary>
        public List<string> Calls { get; } = new();
        /// <summary>
        /// True lets Calculate be offered built-in functions as well; the early return below leaves
        /// those alone.
        /// </summary>
        public override bool ProcessBuiltInFunctions => true;

        public override void Calculate(CalculationData data)
        {
            // Names other than DBRW return without setting CalculatedValue, so ROUND and NOSUCHFN
            // keep their normal results. ToUpper makes the match ignore case.
            if (data.FunctionName.ToUpper() != "DBRW") return;
            var cube = data.GetParamValue(0);
            // A cell reference argument arrives as a ReferredArea, and its top-left cell gives the
            // element name, Sales here. GetParamText keeps the reference as written.
            var area = (ReferredArea)data.GetParamValue(1);
            var element = data.Worksheet.Cells[area.StartRow, area.StartColumn].StringValue;
            Calls.Add($"{data.Cell.Name}:{cube}:{element}:{data.GetParamText(1)}");
            // Only the element Sales yields 120; any other element gives 0.
            data.CalculatedValue = element == "Sales" ? 120.0 : 0.0;
        }
    }

    [Fact]
    public void CustomEngine_AnswersItsFunctionAndFeedsDependentFormulas()
    {
        var workbook = new Workbook();
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].PutValue("Sales");
        cells["B1"].Formula = "=DBRW(\"Plan\",$A$1)";
        cells["C1"].Formula = "=ROUND(B1*1.1,0)&\" k\"";
        cells["D1"].Formula = "=NOSUCHFN(1)";
        var engine = new CubeEngine();

        // IgnoreError lets the unknown function give #NAME? instead of stopping the calculation.
        workbook.CalculateFormula(new CalculationOptions { IgnoreError = true, CustomEngine = engine });

        Assert.Equal(new[] { "B1:Plan:Sales:$A$1" }, engine.Calls);
        Assert.Equal(120.0, cells["B1"].Value);
        // C1 depends on B1: ROUND(120 × 1.1, 0) is 132, joined with " k".
        Assert.Equal("132 k", cells["C1"].StringValue);
        Assert.Equal("#NAME?", cells["D1"].Value);
        // Calculation stores the value without replacing the formula, so the cell can be
        // recalculated later.
        Assert.Equal("=DBRW(\"Plan\",$A$1)", cells["B1"].Formula);
    }

    [Fact]
    public void PowerPoint_PlaceholderPortionReplacedKeepingItsFormat()
    {
        var pptx = new MemoryStream();
        using (var doc = PresentationDocument.Create(pptx, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
        {
            var pres = doc.AddPresentationPart();
            var slide = pres.AddNewPart<SlidePart>();
            // A minimal slide shape tree: group properties, then one shape named Total whose
            // single run is italic at FontSize 2400, which is 24 pt in hundredths of a point.
            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Total", Description = "Book.xlsx\nSheet1" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(),
                    new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.RunProperties { FontSize = 2400, Italic = true }, new A.Text("Total: {B2} EUR"))))))));
            // The presentation lists the slide by the relationship id of its part; 256 is the
            // lowest id a slide may have.
            pres.Presentation = new P.Presentation(new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = pres.GetIdOfPart(slide) }));
        }
        // Rewound so Aspose.Slides reads the package from its first byte.
        pptx.Position = 0;
        var presentation = new Aspose.Slides.Presentation(pptx);

        var shape = (Aspose.Slides.IAutoShape)presentation.Slides[0].Shapes.Single(s => s.Name == "Total");
        var paragraph = shape.TextFrame.Paragraphs[0];
        var portion = paragraph.Portions[0];
        // Each new portion is copied from the original, so it keeps the italic 24 pt format. After
        // inserts at 1 to 3, removing the original at 0 leaves the placeholder at index 1.
        paragraph.Portions.Insert(1, new Aspose.Slides.Portion(portion) { Text = "Total: " });
        paragraph.Portions.Insert(2, new Aspose.Slides.Portion(portion) { Text = "{B2}" });
        paragraph.Portions.Insert(3, new Aspose.Slides.Portion(portion) { Text = " EUR" });
        paragraph.Portions.Remove(portion);
        var placeholder = paragraph.Portions[1];
        // Only the middle portion changes, so the bold applies to the value alone and the
        // surrounding text keeps its format.
        placeholder.Text = placeholder.Text.Replace("{B2}", "1,250");
        placeholder.PortionFormat.FontBold = Aspose.Slides.NullableBool.True;
        presentation.Slides[0].CustomData.Tags.Add("RW_SHEET_MAPPING", "Book.Sheet1");
        var saved = new MemoryStream();
        presentation.Save(saved, Aspose.Slides.Export.SaveFormat.Pptx);

        saved.Position = 0;
        var reopened = new Aspose.Slides.Presentation(saved);
        // The slide has just one shape, so index 0 is Total.
        var text = (Aspose.Slides.IAutoShape)reopened.Slides[0].Shapes[0];
        Assert.Equal("Total: 1,250 EUR", text.TextFrame.Text);
        var portions = text.TextFrame.Paragraphs[0].Portions.ToList();
        Assert.Equal(Aspose.Slides.NullableBool.True, portions[1].PortionFormat.FontBold);
        // All three portions must still be 24 pt after the save.
        Assert.All(portions, p => Assert.Equal(24f, p.PortionFormat.FontHeight));
        Assert.Equal("Book.Sheet1", reopened.Slides[0].CustomData.Tags["RW_SHEET_MAPPING"]);
    }

    [Fact]
    public void PdfMerge_ConcatenatesAndBookmarksMergedPages()
    {
        // Builds a blank PDF with the given page count in memory. Save with false leaves the
        // stream open, and the stream is then rewound for reading.
        static Stream Pdf(int pages)
        {
            var d = new PdfSharp.Pdf.PdfDocument();
            for (var i = 0; i < pages; i++) d.AddPage();
            var ms = new MemoryStream();
            d.Save(ms, false);
            ms.Position = 0;
            return ms;
        }
        var merged = new MemoryStream();
        // Two pages followed by one give a three-page result, with the second input starting on
        // page 3.
        new Aspose.Pdf.Facades.PdfFileEditor().Concatenate(Pdf(2), Pdf(1), merged);
        var document = new Aspose.Pdf.Document(merged);
        var root = new Aspose.Pdf.OutlineItemCollection(document.Outlines) { Title = "Book", Open = true };
        // Page numbers are 1-based. The top coordinate is the page height, which points at the top
        // edge, and zoom 0 keeps the reader's current zoom.
        root.Destination = new Aspose.Pdf.Annotations.XYZExplicitDestination(1, 0, document.Pages[1].MediaBox.Height, 0);
        var second = new Aspose.Pdf.OutlineItemCollection(document.Outlines) { Title = "Report 2" };
        second.Destination = new Aspose.Pdf.Annotations.XYZExplicitDestination(3, 0, document.Pages[3].MediaBox.Height, 0);
        // Added under Book, so the reopened outline shows it at level 2.
        root.Add(second);
        document.Outlines.Add(root);
        // Stamps a page number centred across the width, positioned from the page height less 18.
        foreach (Aspose.Pdf.Page page in document.Pages)
            page.AddStamp(new Aspose.Pdf.PageNumberStamp { XIndent = page.PageInfo.Width / 2, YIndent = page.PageInfo.Height - 18 });
        // Makes the document open with the bookmarks panel showing.
        document.PageMode = Aspose.Pdf.PageMode.UseOutlines;
        var saved = new MemoryStream();
        document.Save(saved);

        saved.Position = 0;
        var reopened = new Aspose.Pdf.Document(saved);
        Assert.Equal(3, reopened.Pages.Count);
        // Only the root sits at the top level; the child is reached through it.
        var book = reopened.Outlines.Single();
        Assert.Equal("Book", book.Title);
        Assert.Equal(1, ((Aspose.Pdf.Annotations.XYZExplicitDestination)book.Destination).PageNumber);
        var child = book.Single();
        Assert.Equal(("Report 2", 2), (child.Title, child.Level));
        Assert.Equal(3, ((Aspose.Pdf.Annotations.XYZExplicitDestination)child.Destination).PageNumber);
    }
}
