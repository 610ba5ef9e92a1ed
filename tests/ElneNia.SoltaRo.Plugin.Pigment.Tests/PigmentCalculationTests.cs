using Aspose.Cells;
using Aspose.Cells.WebExtensions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using We = DocumentFormat.OpenXml.Office2013.WebExtension;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Plugin;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Pigment.Tests;

public class PigmentCalculationTests(PigmentFixture fx) : IClassFixture<PigmentFixture>
{
    private PigmentStoredConnection Connection() =>
        new() { Address = fx.Server.BaseAddress.ToString(), Token = "api-token-1", Enabled = true };

    private PigmentServiceProvider Provider() => new(new Repository(Connection()), NullLogger.Instance, new NullHarLoggingFactory());

    /// <summary>A workbook as the add-in leaves it: the view's pages and its anchor cell B2.</summary>
    private static (Workbook, Worksheet) PigmentBook()
    {
        var book = new Workbook();
        var sheet = book.Worksheets.Add("Revenue");
        var pages = new JObject
        {
            [sheet.UniqueId] = new JObject
            {
                ["metricId"] = "revenue", ["viewId"] = "view-1",
                ["dimensions"] = new JObject { ["country"] = new JArray("fr", "de"), ["month"] = new JArray("jan") },
                ["scenarios"] = new JArray(new JObject { ["kind"] = "Specific", ["modalityId"] = "actuals" })
            }
        };
        var connections = new JArray(new JObject { ["applicationId"] = "app-1", ["viewId"] = "view-1", ["workSheetId"] = sheet.UniqueId, ["topLeftCellAddress"] = "B2" });
        var extension = new WebExtension();
        extension.Properties.Add(new WebExtensionProperty { Name = "connections", Value = connections.ToString() });
        extension.Properties.Add(new WebExtensionProperty { Name = "latestPagesSelection", Value = pages.ToString() });
        book.Worksheets.WebExtensions.Add(extension);
        return (book, sheet);
    }

    /// <summary>The workbook as Excel saves it to a file: the sheet's id in its xr:uid, the add-in's settings in a web extension part.</summary>
    private static (Workbook, Worksheet) SavedAndOpened((Workbook Book, Worksheet Sheet) made)
    {
        const string revision = "http://schemas.microsoft.com/office/spreadsheetml/2014/revision";
        var file = new MemoryStream();
        made.Book.Save(file, SaveFormat.Xlsx);
        using (var doc = SpreadsheetDocument.Open(file, true))
        {
            var sheet = ((WorksheetPart)doc.WorkbookPart!.GetPartById(doc.WorkbookPart.Workbook.Sheets!.Elements<S.Sheet>().Single(x => x.Name == made.Sheet.Name).Id!)).Worksheet;
            sheet.AddNamespaceDeclaration("xr", revision);
            sheet.SetAttribute(new OpenXmlAttribute("xr", "uid", revision, made.Sheet.UniqueId));
            var taskpanes = doc.AddWebExTaskpanesPart();
            taskpanes.Taskpanes = new DocumentFormat.OpenXml.Office2013.WebExtentionPane.Taskpanes();
            taskpanes.AddNewPart<WebExtensionPart>().WebExtension = new We.WebExtension(new We.WebExtensionPropertyBag(
                made.Book.Worksheets.WebExtensions.Single().Properties.Select(x => new We.WebExtensionProperty { Name = x.Name, Value = x.Value }))) { Id = "{" + Guid.NewGuid() + "}" };
        }
        file.Position = 0;
        var book = new Workbook(file);
        return (book, book.Worksheets[made.Sheet.Name]);
    }

    [Fact]
    public async Task Workbook_calculates_to_the_views_values_and_PIGMENTINPUT_writes_back()
    {
        var (book, sheet) = SavedAndOpened(PigmentBook());
        var evaluator = new Evaluator();
        var service = (await Provider().GetCalculationServices(null, null, evaluator)).Single();
        service.RegisterCustomFormulas();

        var result = await service.Calculate(book, null, CancellationToken.None);
        Assert.Empty(result.Exceptions);
        Assert.Equal("fr", sheet.Cells["B3"].StringValue);
        Assert.Equal(120, sheet.Cells["E3"].DoubleValue);
        Assert.Equal(80, sheet.Cells["E4"].DoubleValue);

        sheet.Cells["E4"].PutValue(85);
        sheet.Cells["H1"].Formula = "=PIGMENTINPUT(E4)";
        evaluator.RecalcFormulas(book);
        var input = service.ProcessInput(book, null, CancellationToken.None);
        Assert.Empty(input.Exceptions);
        Assert.Equal("Success", input.InputTuples.Single().Status);
        Assert.Equal(85, fx.Server.Value("app-1", "revenue", "actuals", "de", "jan"));
    }

    [Fact]
    public async Task Dimension_parameter_resolves()
    {
        var factory = new PigmentFactoryProvider();
        Assert.Contains(factory.GetPluginParameterInfos(), x => x.ParameterName == "Pigment Dimension");
        var parameter = await factory.ImportParameterValue(null, "PIGMENT", "sample:1:2:3:4");
        Assert.Equal("PIGMENT|sample:", await parameter.GetExportString(null));
        Assert.Equal(["a", "b", "c"], await parameter.GetItems(null));
    }

    [Fact]
    public async Task Dimension_parameter_cycles_one_job_per_item()
    {
        var parameter = await new PigmentFactoryProvider().ImportParameterValue(null, "PIGMENT", "sample:1:2:3:4");
        var items = await parameter.GetCycleJobItems(null, []);
        Assert.Equal(["PIGMENT|a:", "PIGMENT|b:", "PIGMENT|c:"], await Task.WhenAll(items.Select(x => x.GetExportString(null))));
    }

    [Fact]
    public async Task An_exported_dimension_parameter_imports_back()
    {
        var factory = new PigmentFactoryProvider();
        var exported = await new Datasource.Parameters.LiveModel.PigmentValueModel("b").GetExportString(null);
        var parts = exported.Split('|', 2);

        var imported = await factory.ImportParameterValue(null, parts[0], parts[1]);

        Assert.Equal(exported, await imported.GetExportString(null));
    }
}
