/*
 * Runs single runtime jobs through JobEngineTests.Engine to check output options: PowerPoint
 * templates filled from calculated cells, several output formats at once, output names already
 * carrying their extension, and manual sheet ordering with automatic suppression. Each test builds
 * its own workbook; CreateJob saves it over Sales.xlsx and imports it, and Run asserts one
 * successful history entry and hands back the job database for the test to read and dispose.
 */
using Aspose.Cells;
using DocumentFormat.OpenXml.Packaging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Native.Plugin;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

/// <summary>
/// Output options of a runtime job run through the engine as the runner host joins it: the native
/// plugin and a network folder holding the reports; the outputs are read from the job database.
/// </summary>
public class JobOutputTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own engine
    /// and folders.
    /// </summary>
    private readonly JobEngineTests.Engine _engine = new();

    /// <summary>
    /// A job over the report "Sales.xlsx" with one runtime worksheet per sheet name given.
    /// </summary>
    private RuntimeJobV5 CreateJob(Workbook report, JobStepOutputFileType outputType, params string[] sheets)
    {
        // Saved over the Sales.xlsx written by the engine's constructor, before the import below
        // reads it.
        report.Save(Path.Combine(_engine.ReportFolder, "Sales.xlsx"));
        // No parameters or variables, so the output name stays "Sales" plus the extension of each
        // output type.
        var job = new RuntimeJobV5("Sales job", new List<RuntimeParameterValueV5>(), new())
        {
            Name = "Sales", OutputFileName = "Sales", OutputFileType = outputType, JobPath = "Jobs",
            JobMetadata = new SerializableMetadataModel(), Variables = new(), CollateParameterNames = new()
        };
        // One included worksheet per name given, each copied from the source sheet of that name.
        var worksheets = sheets.Select((name, i) => new RuntimeWorksheetV5(new List<RuntimeReportParameterV5>(), i * 10000)
        {
            SourceSheetName = name, Included = true, WorksheetMetadata = new SerializableMetadataModel()
        }).ToList();
        job.Reports.Add(new RuntimeReportV5("Sales", worksheets) { Name = "Sales", ReportFile = new SourceFileDescriptor(_engine.Network.ImportFile("Sales.xlsx", null)) });
        return job;
    }

    /// <summary>
    /// Fails the test at once when the run does not give exactly one successful history entry,
    /// listing its exceptions.
    /// </summary>
    private async Task<(IJobExecutionDatabase Database, RuntimeJobHistory History)> Run(RuntimeJobV5 job)
    {
        var database = await _engine.Run(job);
        var history = Assert.Single(database.GetRuntimeJobHistory());
        Assert.True(history.JobResult.Success, string.Join(Environment.NewLine, history.JobResult.Exceptions));
        return (database, history);
    }

    [Fact]
    public async Task PowerPointJob_FillsTheTemplatesLinkedShapes_WithTheCalculatedValues()
    {
        var book = new Workbook();
        book.Worksheets[0].Name = "Sales";
        // B2 calculates to 42, which replaces {B2} in the slide's text.
        book.Worksheets[0].Cells["B2"].Formula = "=6*7";
        var job = CreateJob(book, JobStepOutputFileType.PowerPoint, "Sales");

        // The template's shape links to the report's sheet by its alternative text (report, sheet).
        using (var doc = PresentationDocument.Create(Path.Combine(_engine.ReportFolder, "Deck.pptx"), DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
        {
            // A presentation with one slide holding one text shape whose text is "Total {B2} EUR".
            var pres = doc.AddPresentationPart();
            var slide = pres.AddNewPart<SlidePart>();
            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Total", Description = "Sales\nSales" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(), new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text("Total {B2} EUR"))))))));
            // Slide ids in a presentation start at 256.
            pres.Presentation = new P.Presentation(new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = pres.GetIdOfPart(slide) }));
        }
        // Imported only after the using block has closed and written the deck.
        job.PowerPointTemplateFile = new SourceFileDescriptor(_engine.Network.ImportFile("Deck.pptx", null));

        var (database, history) = await Run(job);
        // Discarding into a using variable disposes the database when the test ends.
        using var _ = database;

        Assert.Equal("Sales.pptx", Assert.Single(history.JobResult.OutputFiles));
        using var output = PresentationDocument.Open(database.GetRuntimeJobOutputFile(history.EntryBasePath, "Sales.pptx").SourceStream, false);
        // The placeholder is replaced by the calculated 42, giving "Total 42 EUR".
        Assert.Equal("Total 42 EUR", output.PresentationPart.SlideParts.Single().Slide.InnerText);
    }

    [Fact]
    public async Task SeveralOutputFormats_WriteOneFileEach()
    {
        var book = new Workbook();
        book.Worksheets[0].Name = "Sales";
        book.Worksheets[0].Cells["A1"].Formula = "=1+2";
        // The output types are flags; Excel and PDF together should give Sales.xlsx and Sales.pdf.
        var job = CreateJob(book, JobStepOutputFileType.Excel | JobStepOutputFileType.PDF, "Sales");

        var (database, history) = await Run(job);
        using var _ = database;

        Assert.Equal(new[] { "Sales.pdf", "Sales.xlsx" }, history.JobResult.OutputFiles.Order());
    }

    [Fact]
    public async Task AnOutputNameEndingInItsTypesExtension_KeepsThatOneExtension()
    {
        var book = new Workbook();
        book.Worksheets[0].Name = "Sales";
        book.Worksheets[0].Cells["A1"].Formula = "=1+2";
        var job = CreateJob(book, JobStepOutputFileType.CSV, "Sales");
        // The name already ends in .csv, and the output must be "Sales.csv", not one with the
        // extension added twice.
        job.OutputFileName = "Sales.csv";

        var (database, history) = await Run(job);
        using var _ = database;

        Assert.Equal("Sales.csv", Assert.Single(history.JobResult.OutputFiles));
    }

    [Fact]
    public async Task WorksheetOptions_ManualOrderSortsTheSheets_AndAutomaticSuppressionDropsTheSheetsFlaggedEmpty()
    {
        var book = new Workbook();
        book.Worksheets[0].Name = "Sales";
        book.Worksheets[0].Cells["A1"].Formula = "=1+2";
        book.Worksheets.Add("Summary");
        // Sheets Sales, Summary and Empty; only Empty carries the custom property marking it
        // empty.
        book.Worksheets.Add("Empty").CustomProperties.Add("RW4AISUPPRESS", "true");
        var job = CreateJob(book, JobStepOutputFileType.Excel, "Sales", "Summary", "Empty");
        // With manual collation, Sales takes its order from A1, which calculates to 3, and Summary
        // from the literal 2, so Summary comes first.
        job.JobMetadata.GetMetadata<JobSortOptionsMetadata>().ManualCollation = true;
        job.Reports[0].Worksheets[0].WorksheetMetadata.SetMetadata(new WorksheetOutputOrderMetadata { ValueType = OptionValueTypeEnum.CellReference, Location = "A1" });
        job.Reports[0].Worksheets[1].WorksheetMetadata.SetMetadata(new WorksheetOutputOrderMetadata { ValueType = OptionValueTypeEnum.LiteralText, LiteralValue = "2" });
        // Every sheet gets automatic suppression, but only the flagged Empty sheet is expected to
        // drop out.
        foreach (var sheet in job.Reports[0].Worksheets)
            sheet.WorksheetMetadata.SetMetadata(new WorksheetSuppressionMetadata { Mode = SuppressionOptionsEnum.Automatic });

        var (database, history) = await Run(job);
        using var _ = database;

        var output = new Workbook(database.GetRuntimeJobOutputFile(history.EntryBasePath, "Sales.xlsx").SourceStream);
        Assert.Equal(new[] { "Summary", "Sales" }, output.Worksheets.Select(x => x.Name));
    }
}
