/*
 * Checks that TokenReplacer.ParseTokens recognizes every older token form and gives each its
 * current type and variable code. It also checks that the chart and image variables produced by
 * DatabaseUpgradeServiceRw.UpgradeV4ParameterText deserialize and render from a real Aspose
 * workbook.
 */
using ElneNia.SoltaRo.BusinessLayer.V4.Database;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class TokenReplacerTests
{
    [Fact]
    public void Each_older_token_is_parsed_into_its_current_type_and_code()
    {
        // The last JSON object has a mode that is neither screenshot nor image, and no range, so
        // it is expected to stay in the text unparsed.
        var text = "%r% %d% %t% %ts% %ts:yyyy% %param:Region% {\"mode\":\"screenshot\",\"range\":\"A1\"} {\"mode\":\"image\"} {\"range\":\"B2\"} {\"mode\":\"other\"}";

        var result = new TokenReplacer().ParseTokens(text);

        // Each identifier left in the text is put back as its type and code.
        var rebuilt = result.Tokens.Aggregate(result.TokenizedText, (t, x) => t.Replace(x.Identifier, $"<{x.Type}|{x.VariableCode}>"));
        // Short tokens gain explicit codes: %r% becomes the contact name field, %d% a MM-dd-yyyy
        // timestamp, %t% HH-mm-ss and %ts% yyyy-MM-dd HH.mm.ss, while %ts:yyyy% keeps its format.
        // An object holding only a range becomes a cell value.
        Assert.Equal(
            "<contact|{\"field\":\"name\"}> <timestamp|%ts:MM-dd-yyyy%> <timestamp|%ts:HH-mm-ss%> <timestamp|%ts:yyyy-MM-dd HH.mm.ss%> " +
            "<timestamp|%ts:yyyy%> <parameter|%param:Region%> <screenshot|{\"mode\":\"screenshot\",\"range\":\"A1\"}> " +
            "<image|{\"mode\":\"image\"}> <cellvalue|{\"range\":\"B2\"}> {\"mode\":\"other\"}", rebuilt);
        // OriginalText keeps the input unchanged beside the tokenized text.
        Assert.Equal(text, result.OriginalText);
    }
}

public class UpgradedChartVariableTests
{
    [Fact]
    public void Upgraded_chart_and_image_variables_render_the_chart_their_cell_names()
    {
        // Cell D4 will hold the name Sales, so the upgraded chart variable should pick the chart
        // of that name. The r1 and s1 passed below resolve through the job's ReportIdMap and
        // SheetIdMap to report Sales and sheet Summary.
        var chart = new ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.SaveReportParameterModel { Name = "Chart", WorksheetLocation = "D4", ValueModel = new ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.SaveVariableValueModel("ChartName:100") };
        var json = DatabaseUpgradeServiceRw.UpgradeV4ParameterText("%param:Chart%", "r1", "s1", [chart]);
        var variable = Newtonsoft.Json.JsonConvert.DeserializeObject<ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations.VariableCodeExcelChart>(json);
        var image = Newtonsoft.Json.JsonConvert.DeserializeObject<ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations.VariableCodeExcelImage>(
            DatabaseUpgradeServiceRw.UpgradeV4ParameterText("{\"mode\":\"image\",\"range\":\"D4\"}", "r1", "s1", []));

        // Builds one sheet with a chart named Sales, and writes that name into D4, the cell both
        // variables point at.
        var workbook = new Aspose.Cells.Workbook();
        var sheet = workbook.Worksheets[0];
        sheet.Charts.Add(new Aspose.Cells.Charts.Chart { Name = "Sales" });
        sheet.Cells["D4"].PutValue("Sales");
        var worksheet = new ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.RuntimeWorksheetV5([], 0) { SourceSheetName = "Summary" };
        // The runtime worksheet needs a reference to the Aspose sheet, since that is where the
        // variables find the chart and the cell.
        worksheet.State.SetWorksheetRef(sheet);
        var job = new ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.RuntimeJobV5 { ReportIdMap = new() { ["r1"] = "Sales" }, SheetIdMap = new() { ["s1"] = "Summary" } };
        using var streams = new ElneNia.Utils.Service.StreamFactory();

        variable.ProcessForDistribution(job, new() { Name = "Sales" }, worksheet, streams);
        image.ProcessForDistribution(job, new() { Name = "Sales" }, worksheet, streams);

        // A non-null stream shows that each variable produced output to distribute.
        Assert.NotNull(variable.GetStream());
        Assert.NotNull(image.GetStream());
    }
}
