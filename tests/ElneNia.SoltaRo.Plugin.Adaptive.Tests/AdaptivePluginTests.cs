using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Tests;

public class AdaptivePluginTests
{
    [Fact]
    public async Task A_connection_tests_good_and_fails_with_a_wrong_password()
    {
        await using var host = await TestHost.StartAsync();
        await host.Connection.TestConnection(NullLogger.Instance, NullHarLoggingFactory.Instance);

        host.Connection.Password = "wrong";
        var ex = await Assert.ThrowsAsync<Exception>(() => host.Connection.TestConnection(NullLogger.Instance, NullHarLoggingFactory.Instance));
        Assert.Contains("Invalid login", ex.InnerException.Message);
    }

    [Fact]
    public async Task Metadata_loads_once_and_is_then_served_from_the_cache()
    {
        await using var host = await TestHost.StartAsync();

        var metadata = await host.Provider.GetAdaptiveMetadata();
        var calls = host.Server.Calls.Count;
        var again = await host.Provider.GetAdaptiveMetadata();

        Assert.Same(metadata, again);
        Assert.Equal(calls, host.Server.Calls.Count);
        Assert.Equal(["East", "West"], metadata.GetDimension("Region").GetFlatList().Select(x => x.Name));
        Assert.Equal("Jan-2024", metadata.GetElementName(Services.AocReport.Model.EntityType.Time, -1, 201));
        Assert.True(host.Connections.Files.ContainsKey("adaptive-metadata.json"));
    }

    [Fact]
    public async Task Metadata_older_than_the_freshness_window_is_loaded_again()
    {
        await using var host = await TestHost.StartAsync();
        host.Connection.SetMetadataProperty("MetadataFreshnessHours", 0);

        var metadata = await host.Provider.GetAdaptiveMetadata();
        var calls = host.Server.Calls.Count;
        var again = await host.Provider.GetAdaptiveMetadata();

        Assert.NotSame(metadata, again);
        Assert.True(host.Server.Calls.Count > calls);
    }

    [Fact]
    public async Task A_dimension_parameter_bursts_into_the_members_the_access_rules_allow()
    {
        await using var host = await TestHost.StartAsync();
        var all = new AIValueModel("Region", BurstTypeEnum.Manual, DisplayTypeEnum.Details, null, 0, [51, 52]);
        var eastOnly = new AIValueModel("Region", BurstTypeEnum.Manual, DisplayTypeEnum.Details, null, 0, [51, 52],
            [new SaveAdaptiveAccessRule { Dimension = "Region", AccessType = AccessTypeEnum.Manual, SingleElementSelection = [51] }]);

        Assert.Equal(["East", "West"], await all.GetDisplayItems(host.PluginHost));
        var burst = await eastOnly.GetCycleJobItems(host.PluginHost, []);
        Assert.Equal([51], burst.Cast<AIValueModel>().Select(x => x.ManualOptions.ManualSelection.Single()));
    }

    [Fact]
    public async Task AIINPUT_writes_its_cell_back_and_the_new_value_is_read()
    {
        await using var host = await TestHost.StartAsync();
        var (workbook, evaluator, services) = await Calculate(host,
            ("A1", "1234"), ("B1", "=AIINPUT(A1,\"\",\"Accounts|Revenue\",\"Levels|Sales\",\"Time|Jan-2024\",\"Versions|Budget\",\"Region|East\")"));

        foreach (var service in services)
            service.ProcessInput(workbook, null, CancellationToken.None);

        var input = evaluator.GetFormulas<Datasource.Calculation.Formulas.AIINPUTFormula>().Single();
        Assert.False(input.IsError, input.Result?.ToString());
        var metadata = await host.Provider.GetAdaptiveMetadata();
        var report = new AIReport(metadata);
        report.AddRow([Tier(EntityType.Account, 101), Tier(EntityType.Level, 11), Tier(EntityType.Dimension, 51, 50)]);
        report.AddCol([Tier(EntityType.Time, 201)]);
        report.AddFilter([Tier(EntityType.Version, 2)]);
        var values = await host.Provider.GetAdaptiveApi().GetReportData(report, CancellationToken.None);
        Assert.Equal(1234m, values.Single().Value);
    }

    private static AITier Tier(EntityType type, int id, int entityId = -1)
    {
        var tier = new AITier(type, entityId);
        tier.AddElement(new AIElement(id));
        return tier;
    }

    [Fact]
    public async Task An_AIEXTRACT_report_fills_its_range_with_the_values_of_its_tiers()
    {
        await using var host = await TestHost.StartAsync();
        var (workbook, _, services) = await Calculate(host,
            ("E1", "Revenue; Costs"), ("E2", "Jan-2024; Feb-2024"), ("E3", "Budget"), ("E4", "Company"),
            ("F1", "=AITIER(\"rows\",\"Accounts\",E1)"), ("F2", "=AITIER(\"cols\",\"Time\",E2)"),
            ("F3", "=AITIER(\"filters\",\"Versions\",E3)"), ("F4", "=AITIER(\"filters\",\"Levels\",E4)"),
            ("A1", "=AIEXTRACT(A10:D20,F1:F4,G1)"));

        foreach (var service in services)
            await service.Calculate(workbook, null, CancellationToken.None);

        var cells = workbook.Worksheets[0].Cells;
        Assert.Equal([1500d, 1100d], new[] { "B11", "C11" }.Select(x => Convert.ToDouble(cells[x].Value)));
        Assert.Equal(-400d, Convert.ToDouble(cells["B12"].Value));
        // The values land as numbers, the labels as text.
        Assert.Equal([CellValueType.IsNumeric, CellValueType.IsString], new[] { "B11", "B10" }.Select(x => cells[x].Type));
    }

    [Fact]
    public async Task A_leaf_tier_with_no_named_members_keeps_the_childless_top_level_members()
    {
        await using var host = await TestHost.StartAsync();
        var (workbook, _, services) = await Calculate(host,
            ("E1", "Revenue"), ("E2", "Jan-2024"), ("E3", "Budget"), ("E4", "Company"),
            ("F1", "=AITIER(\"rows\",\"Region\",E5,\"leaf\")"), ("F2", "=AITIER(\"cols\",\"Time\",E2)"),
            ("F3", "=AITIER(\"filters\",\"Versions\",E3)"), ("F4", "=AITIER(\"filters\",\"Levels\",E4)"),
            ("F5", "=AITIER(\"filters\",\"Accounts\",E1)"), ("A1", "=AIEXTRACT(A10:D20,F1:F5,G1)"));

        foreach (var service in services)
            await service.Calculate(workbook, null, CancellationToken.None);

        // East and West have no children, so both are leaves of Region.
        var cells = workbook.Worksheets[0].Cells;
        Assert.Equal([1000d, 500d], new[] { "B11", "B12" }.Select(x => Convert.ToDouble(cells[x].Value)));
    }

    /// <summary>A new workbook with the given cells, calculated by the host's evaluator with the plugin's services.</summary>
    private static async Task<(Workbook, TestEvaluator, List<Common.Plugin.Datasource.Calculation.CalcService.IDatasourceCalculationService>)> Calculate(
        TestHost host, params (string Cell, string Content)[] content)
    {
        using var source = new MemoryStream();
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = Common.Utils.AsposeUtils.LoadWorkbook(source);
        foreach (var (cell, text) in content)
        {
            if (text.StartsWith('=')) workbook.Worksheets[0].Cells[cell].Formula = text;
            else if (double.TryParse(text, out var number)) workbook.Worksheets[0].Cells[cell].PutValue(number);
            else workbook.Worksheets[0].Cells[cell].PutValue(text);
        }
        var evaluator = new TestEvaluator();
        var services = await host.Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);
        evaluator.RecalcFormulas(workbook);
        return (workbook, evaluator, services);
    }

    /// <summary>A part of a design sheet at a cell, and the criteria of one element.</summary>
    private static string Part(int row, int col, string body) => $"<part><Location><cellAddress row='{row}' column='{col}'/></Location>{body}</part>";
    private static string Criteria(int entityType, int id) => $"<criteria><elementSet><elements><element id='{id}'><type entityType='{entityType}'/></element></elements></elementSet></criteria>";

    [Fact]
    public async Task A_workbook_made_with_the_office_add_in_is_filled_from_its_design_sheet()
    {
        await using var host = await TestHost.StartAsync();
        var (workbook, _, services) = await Calculate(host);
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "MAIN", Data = System.Text.Encoding.UTF8.GetBytes(
            "<document><reportDate>2024-01-15</reportDate><options rounding='0'/><sheets><sheet Id='S1'/></sheets></document>") });
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "S1", Data = System.Text.Encoding.UTF8.GetBytes(
            "<?xml version='1.0'?><design><Sheet Id='S1' Name='Report'/><reportSheetDefinition>" + Criteria(6, 10) + "<parts>" +
            Part(1, 0, "<label><text>{0}</text><labelDefinition type='1' id='0'><typeId><type entityType='8'/></typeId></labelDefinition></label>") +
            Part(2, 0, Criteria(1, 101)) + Part(3, 0, Criteria(1, 102)) + Part(0, 2, Criteria(8, 201)) + Part(0, 3, Criteria(8, 202)) +
            "</parts></reportSheetDefinition></design>") });
        workbook.CustomDocumentProperties.Add("AdaptiveReportingVersion", "1");
        workbook.CustomDocumentProperties.Add("AdaptiveCustomXmlPartId", "main");
        workbook.Worksheets[0].CustomProperties.Add("AdaptiveReportingSheetKey", "S1");

        foreach (var service in services)
            Assert.Empty((await service.Calculate(workbook, Fake<IArchiveLogger>.Create(), CancellationToken.None)).Exceptions);

        var cells = workbook.Worksheets[0].Cells;
        Assert.Equal(["Jan-2024", "Feb-2024"], new[] { "B1", "C1" }.Select(x => cells[x].StringValue));
        Assert.Equal([1500d, 1100d, -400d], new[] { "B2", "C2", "B3" }.Select(x => Convert.ToDouble(cells[x].Value)));
        // The crosstab is read in one request, so no cell is left for a request of its own.
        Assert.Single(host.Server.Calls, "customReportValues");
    }

    [Fact]
    public async Task Each_sheet_maps_only_its_own_AIINPUT_cells()
    {
        await using var host = await TestHost.StartAsync();
        using var source = new MemoryStream();
        var book = new Workbook();
        book.Worksheets[0].Name = "Report";
        book.Worksheets[book.Worksheets.Add()].Name = "Other";
        book.Save(source, SaveFormat.Xlsx);
        var workbook = Common.Utils.AsposeUtils.LoadWorkbook(source);
        foreach (var sheet in new[] { "Report", "Other" })
            workbook.Worksheets[sheet].Cells["D5"].Formula = "=AIINPUT(B2)";
        var evaluator = new TestEvaluator();
        var services = await host.Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);
        evaluator.RecalcFormulas(workbook);
        static string Design(string id, string name, string parts) =>
            $"<?xml version='1.0'?><design><Sheet Id='{id}' Name='{name}'/><reportSheetDefinition><criteria><elementSet><elements>" +
            "<element id='11'><type entityType='6'/></element><element id='2'><type entityType='9'/></element></elements></elementSet></criteria>" +
            $"<parts>{parts}</parts></reportSheetDefinition></design>";
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "MAIN", Data = System.Text.Encoding.UTF8.GetBytes(
            "<document><reportDate>2024-01-15</reportDate><options rounding='0'/><sheets><sheet Id='S1'/><sheet Id='S2'/></sheets></document>") });
        // Report has a data cell at B2; Other has its only data cell at C3.
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "S1", Data = System.Text.Encoding.UTF8.GetBytes(
            Design("S1", "Report", Part(2, 0, Criteria(1, 101)) + Part(0, 2, Criteria(8, 201)))) });
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "S2", Data = System.Text.Encoding.UTF8.GetBytes(
            Design("S2", "Other", Part(3, 0, Criteria(1, 102)) + Part(0, 3, Criteria(8, 202)))) });
        workbook.CustomDocumentProperties.Add("AdaptiveReportingVersion", "1");
        workbook.CustomDocumentProperties.Add("AdaptiveCustomXmlPartId", "main");
        workbook.Worksheets["Report"].CustomProperties.Add("AdaptiveReportingSheetKey", "S1");
        workbook.Worksheets["Other"].CustomProperties.Add("AdaptiveReportingSheetKey", "S2");

        foreach (var service in services)
            Assert.Empty((await service.Calculate(workbook, Fake<IArchiveLogger>.Create(), CancellationToken.None)).Exceptions);

        // Report's input cell maps to its data cell; Other's B2 holds no data, so Other gets no map.
        Assert.Contains("R1C1", workbook.Worksheets["Report"].CustomProperties["AIINPUT_MAP"]?.Value);
        Assert.Null(workbook.Worksheets["Other"].CustomProperties["AIINPUT_MAP"]);
    }

    [Fact]
    public async Task Zero_row_suppression_keeps_a_row_whose_formula_shows_a_number()
    {
        await using var host = await TestHost.StartAsync();
        var (workbook, _, services) = await Calculate(host, ("D3", "=1+1"));
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "MAIN", Data = System.Text.Encoding.UTF8.GetBytes(
            "<document><reportDate>2024-01-15</reportDate><options rounding='0'/><properties suppressions='8'/><sheets><sheet Id='S1'/></sheets></document>") });
        workbook.CustomXmlParts.Add(new CustomXmlPart { ID = "S1", Data = System.Text.Encoding.UTF8.GetBytes(
            "<?xml version='1.0'?><design><Sheet Id='S1' Name='Report'/><reportSheetDefinition>" + Criteria(6, 10) + "<parts>" +
            Part(2, 0, Criteria(1, 101)) + Part(3, 0, Criteria(1, 102)) + Part(4, 0, Criteria(1, 102)) + Part(0, 2, Criteria(8, 202)) +
            "</parts></reportSheetDefinition></design>") });
        workbook.CustomDocumentProperties.Add("AdaptiveReportingVersion", "1");
        workbook.CustomDocumentProperties.Add("AdaptiveCustomXmlPartId", "main");
        workbook.Worksheets[0].CustomProperties.Add("AdaptiveReportingSheetKey", "S1");

        foreach (var service in services)
            Assert.Empty((await service.Calculate(workbook, Fake<IArchiveLogger>.Create(), CancellationToken.None)).Exceptions);

        // Costs has no February value: row 4 is hidden, row 3 shows 2 in D3 and stays.
        var cells = workbook.Worksheets[0].Cells;
        Assert.Equal(1100d, Convert.ToDouble(cells["B2"].Value));
        Assert.Equal([false, false, true], new[] { 1, 2, 3 }.Select(x => cells.Rows[x].IsHidden));
    }

    [Fact]
    public void After_the_hookup_a_year_asked_for_its_last_leaf_at_level_2_gives_its_last_quarter()
    {
        var xml = new System.Xml.XmlDocument();
        xml.LoadXml("<output><time><stratum id='1' code='year'><stratum id='2' code='qtr' isDefault='true'><stratum id='3' code='month'/></stratum></stratum>" +
            "<period id='10' stratumId='1'><period id='20' stratumId='2'><period id='30' stratumId='3'/></period>" +
            "<period id='21' stratumId='2'><period id='31' stratumId='3'/></period></period></time></output>");
        var time = Services.API.Time.Response.AITimeOutput.CreateInstance(xml.DocumentElement);
        time.HookupParentPeriodProperty();
        var map = new Services.Metadata.StratumMapService();
        map.Load(time.Stratum, time.Periods);

        // Levels stay as parsed: year 1, quarter 2, month 3.
        Assert.Equal(21, time.Periods[0].GetLastLeafItem(map, 2).Id);
        Assert.Equal(2, map.GetDefaultPeriodInputLevel());
    }

    [Fact]
    public void A_relative_start_date_offset_in_years_moves_the_date_by_that_many_years()
    {
        var options = new Services.Data.Model.RelativeStartDateOptions
        {
            DateOverride = Services.Data.Model.DateOverrideType.Relative, RoundDate = Services.Data.Model.RoundDateType.Today,
            OffsetUnit = Services.Data.Model.OffsetUnitType.Years, OffsetValue = -1, OverrideDateTimeNow = new DateTime(2024, 3, 15)
        };

        Assert.Equal(new DateTime(2023, 3, 15), options.GetDate(DateTime.MinValue));
        Assert.Equal("Today previous Year", options.GetSummary());
    }
}
