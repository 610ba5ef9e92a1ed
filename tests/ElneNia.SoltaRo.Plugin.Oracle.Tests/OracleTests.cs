/*
 * Calculates Smart View style workbooks through the Oracle plugin against the fixture's server.
 * Provider puts one stored connection into a Repository and builds an OracleServiceProvider on it.
 * SmartViewBook writes a sheet's custom properties for point of view, options and connection, plus
 * its row and column labels. Calculate runs the plugin's single calculation service over the whole
 * workbook and returns the "Report" sheet, whose grid cells the tests then read.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Oracle.Plugin;
using Microsoft.Extensions.Logging.Abstractions;
using Nito.AsyncEx;

namespace ElneNia.SoltaRo.Plugin.Oracle.Tests;

public class OracleTests(OracleFixture fx) : IClassFixture<OracleFixture>
{
    private static OracleServiceProvider Provider(OracleStoredConnection connection) =>
        new(new Repository(connection), NullLogger.Instance, new NullHarLoggingFactory());

    /// <summary>A Smart View sheet: Scenario in the point of view, periods across, accounts down.</summary>
    private static Workbook SmartViewBook(Workbook book = null, string name = "Report")
    {
        book ??= new Workbook();
        var sheet = book.Worksheets.Add(name);
        // The point of view fixes Scenario to Actual; the periods and accounts come from the
        // labels in row 1 and column A.
        sheet.CustomProperties.Add("HyperionPOVXML", "<POV><DIM><DIMNAME>Scenario</DIMNAME><MBR>Actual</MBR></DIM></POV>");
        sheet.CustomProperties.Add("SheetOptions", "<options><option key=\"supRowsZeros\" value=\"0\"/></options>");
        // The provider and cube named here, Vision and Plan1, must match the server's model.
        sheet.CustomProperties.Add("ConnPOV", "<conn><kvpair key=\"provider\" value=\"Vision\"/><kvpair key=\"cube\" value=\"Plan1\"/></conn>");
        sheet.Cells["B1"].PutValue("Jan");
        sheet.Cells["C1"].PutValue("Feb");
        sheet.Cells["A2"].PutValue("Sales Revenue");
        sheet.Cells["A3"].PutValue("Cost");
        return book;
    }

    private static async Task<Worksheet> Calculate(OracleServiceProvider provider, Workbook book, bool clean = true)
    {
        // Exactly one calculation service is expected for the one stored connection.
        var service = (await provider.GetCalculationServices(null, null, null)).Single();
        var result = await service.Calculate(book, null, CancellationToken.None);
        Assert.Empty(result.Exceptions);
        // When clean is true, AdditionalReportDetails must be empty; when it is false, it must
        // hold a report. Exceptions must stay empty in both cases.
        Assert.Equal(clean, string.IsNullOrEmpty(result.AdditionalReportDetails));
        return book.Worksheets["Report"];
    }

    [Fact]
    public async Task Connection_tests_good_and_fails_with_wrong_credentials()
    {
        await fx.Connection().TestConnection(NullLogger.Instance, new NullHarLoggingFactory());
        await Assert.ThrowsAnyAsync<Exception>(async () => await fx.Connection("wrong").TestConnection(NullLogger.Instance, new NullHarLoggingFactory()));
    }

    [Fact]
    public void Metadata_is_listed()
    {
        // Asked for on one thread that waits for it, as a preview run in the app's process does.
        var load = Task.Run(() => AsyncContext.Run(() => Provider(fx.Connection()).GetOracleMetadataService("Vision")));
        // A deadlock would block forever, so the load runs on its own task and the wait is capped
        // at 30 seconds.
        Assert.True(load.Wait(TimeSpan.FromSeconds(30)), "the metadata load hung");
        var metadata = load.Result;
        Assert.Equal(["Plan1"], metadata.GetCubes());
        Assert.Equal(["Account", "Period", "Scenario"], metadata.GetDimensions("Plan1"));
        // Elements are expected in the model's order, not sorted.
        Assert.Equal(["Income", "Sales", "Cost"], metadata.GetElements("Account"));
    }

    [Fact]
    public async Task Smart_view_sheet_calculates_to_the_servers_values()
    {
        var sheet = await Calculate(Provider(fx.Connection()), SmartViewBook());
        // Sales Revenue row under Actual: 100 for Jan and 110 for Feb; the Cost row below gets 40
        // and 45.
        Assert.Equal(100, sheet.Cells["B2"].DoubleValue);
        Assert.Equal(110, sheet.Cells["C2"].DoubleValue);
        Assert.Equal(40, sheet.Cells["B3"].DoubleValue);
        Assert.Equal(45, sheet.Cells["C3"].DoubleValue);
        // After calculating, the point of view property is gone from the sheet.
        Assert.Null(sheet.CustomProperties["HyperionPOVXML"]);
    }

    [Fact]
    public async Task Dimension_parameter_resolves_and_overrides_the_point_of_view()
    {
        var factory = new OracleFactoryProvider();
        Assert.Contains(factory.GetPluginParameterInfos(), x => x.ParameterName == "Oracle SmartView Dimension");
        // The string's parts match the provider, cube and dimension in the sheet's properties,
        // with Budget in place of Actual.
        var parameter = await factory.ImportParameterValue(null, "ORACLE", "Vision:Plan1:Scenario:Budget");
        var book = SmartViewBook();
        // Stores the parameter under the property name it reports, with its single item as the
        // value.
        book.Worksheets["Report"].CustomProperties.Add(await parameter.GetCustomDocumentProperty(null), (await parameter.GetItems(null)).Single());

        var sheet = await Calculate(Provider(fx.Connection()), book);
        // Jan and Feb revenue change from 100 and 110 to 90 and 95, so the parameter's member wins
        // over the Actual point of view.
        Assert.Equal(90, sheet.Cells["B2"].DoubleValue);
        Assert.Equal(95, sheet.Cells["C2"].DoubleValue);
    }

    [Fact]
    public async Task Sheet_missing_a_dimension_is_reported_and_the_others_still_calculate()
    {
        // Adds a second sheet to the same book and strips its point of view, so Scenario is
        // missing from that sheet.
        var book = SmartViewBook(SmartViewBook(), "NoScenario");
        book.Worksheets["NoScenario"].CustomProperties.Remove("HyperionPOVXML");

        // clean: false means the gap is reported in AdditionalReportDetails, not raised as an
        // exception, and the intact Report sheet still gets 100.
        var sheet = await Calculate(Provider(fx.Connection()), book, clean: false);
        Assert.Equal(100, sheet.Cells["B2"].DoubleValue);
    }
}
