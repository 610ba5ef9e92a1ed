using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Tests;

public class AnaplanPluginTests(AnaplanHost anaplan) : IClassFixture<AnaplanHost>
{
    [Fact]
    public async Task A_connection_tests_good_and_fails_with_a_wrong_password()
    {
        await anaplan.Connection("pear").TestConnection(NullLogger.Instance, NullHarLoggingFactory.Instance);

        var refused = await Assert.ThrowsAsync<RESTException>(() => anaplan.Connection("apple").TestConnection(NullLogger.Instance, NullHarLoggingFactory.Instance));
        Assert.Contains("login", refused.InnerException.Message);
    }

    [Fact]
    public void The_browse_calls_list_what_the_model_holds()
    {
        var data = anaplan.Provider.GetAnaplanDataProvider();

        Assert.Equal(["Finance"], data.GetWorkspaces().Select(x => x.Name));
        Assert.Equal(["Budget"], data.GetModels(AnaplanHost.Workspace).Select(x => x.Name));
        Assert.Equal(["Revenue"], data.GetModules(AnaplanHost.Workspace, AnaplanHost.Model).Select(x => x.Name));
        var module = data.GetModuleDataProvider(AnaplanHost.Workspace, AnaplanHost.Model, AnaplanHost.Module);
        Assert.Equal(["Region", "Product"], module.Dimensions.Select(x => x.Dimension.Name));
        Assert.Equal(["Units", "Price"], module.LineItems.Select(x => x.Name));
        Assert.Equal("Red Apples", module.GetMemberName(101000000002, 301));
        Assert.Equal("Line Items", module.GetDimensionAndMember(402).DimensionName);
        var api = anaplan.Provider.GetAnaplanApi();
        Assert.Equal("planner@example.com", api.GetActiveUser().Email);
        Assert.True(api.GetSupportedFeatures().OfficeAddInWriteBackEnabled);
    }

    [Fact]
    public async Task A_workbook_calculates_its_module_query_into_its_named_range_and_ANAPLANINPUT_writes_back()
    {
        var workbook = AnaplanHost.ViewWorkbook();
        var cells = workbook.Worksheets[0].Cells;
        var evaluator = new TestEvaluator();
        var service = Assert.Single(await anaplan.Provider.GetCalculationServices(null, null, evaluator.Service));

        evaluator.Recalculate(workbook, anaplan.Host);
        var refreshed = await service.Calculate(workbook, null, CancellationToken.None);

        Assert.Empty(refreshed.Exceptions);
        Assert.Equal([10d, 20d, 30d, 40d], new[] { "B3", "C3", "B4", "C4" }.Select(x => Convert.ToDouble(cells[x].Value)));
        Assert.Equal("Line Items - Units", cells["E4"].Value);

        cells["B3"].PutValue(99);
        evaluator.Service.WriteBackMode = true;
        evaluator.Recalculate(workbook, anaplan.Host);
        var written = service.ProcessInput(workbook, null, CancellationToken.None);

        Assert.Empty(written.Exceptions);
        Assert.Equal("Success", Assert.Single(written.InputTuples).Status);
        evaluator.Formulas.Clear();
        var again = AnaplanHost.ViewWorkbook();
        await service.Calculate(again, null, CancellationToken.None);
        Assert.Equal(99d, Convert.ToDouble(again.Worksheets[0].Cells["B3"].Value));
    }

    [Fact]
    public void A_module_query_reads_every_page_of_its_cells()
    {
        var module = anaplan.Provider.GetAnaplanDataProvider().GetModuleDataProvider(AnaplanHost.Workspace, AnaplanHost.Model, AnaplanHost.Module);
        // 12,601 regions (South last) by two line items: South's Units is cell 25,200, past the first page.
        var regions = Enumerable.Range(1000, 12600).Select(x => (long)x).Append(202).ToList();
        var rows = new Services.Data.Model.AxisQuery([101000000001], [regions]);
        var cols = new Services.Data.Model.AxisQuery([AnaplanHost.Module], [[401, 402]]);
        var pages = new Services.Data.Model.AxisQuery([101000000002], [[301]]);

        var data = module.LoadData(rows, cols, pages, CancellationToken.None);

        Assert.Equal(30L, Convert.ToInt64(data.TupleData.Single(x => x.Members.SequenceEqual([301L, 202, 401])).Value));
    }

    [Fact]
    public async Task The_dimension_parameter_resolves_its_members()
    {
        var value = await anaplan.Factory.ImportParameterValue(anaplan.Host, AnaplanValueModel.PARSEID,
            $"{AnaplanHost.Workspace}:{AnaplanHost.Model}:{AnaplanHost.Module}:101000000002:301;302");

        Assert.Equal(["Red Apples", "Pears"], await value.GetDisplayItems(anaplan.Host));
        Assert.Equal(2, (await value.GetCycleJobItems(anaplan.Host, [])).Count);
        var saved = anaplan.Factory.CreateParameterInstance(value.GetSaveModel());
        Assert.Equal(["301", "302"], await saved.GetItems(anaplan.Host));
        Assert.IsType<NoneValueModel>(AnaplanValueModel.ParseImport("ws:model:module"));
    }

    [Fact]
    public void A_stored_input_tuple_must_match_the_module_dimensions()
    {
        var tuple = AnaplanCellTuple.ParseVectorKey("w|m|42|1;2|10;20|3.5");

        Assert.Equal([20L, 10L], tuple.GetMembersInDimensionOrder([2, 1]));
        Assert.Equal(3.5m, tuple.Value);
        Assert.Throws<Exception>(() => tuple.GetMembersInDimensionOrder([1, 3]));
        Assert.Throws<Exception>(() => AnaplanCellTuple.ParseVectorKey("w|m|42|1;x|10;20|3.5"));
    }

    [Fact]
    public void A_module_query_or_write_that_ends_failed_throws_and_one_that_succeeded_after_retries_returns()
    {
        IModuleDataProvider Module(QueryCode status)
        {
            var api = Substitute.For<IAnaplanAPI>();
            api.GetModuleDimensions(default, default, default).ReturnsForAnyArgs([]);
            api.GetModuleLineItems(default, default, default, default, default).ReturnsForAnyArgs(new GetModuleLineItemsResult { LineItems = [] });
            api.RefreshModule(default, default, default).ReturnsForAnyArgs(new RefreshModuleResult { StatusCode = AsyncTaskStatus.Complete });
            api.RunModuleQuery(default, default, default, default).ReturnsForAnyArgs(new ModuleQueryResult { QueryId = "q" });
            api.PostMutation(default, default, default, default).ReturnsForAnyArgs(new PostMutationResult { QueryId = "m" });
            // The end status comes once; a second poll means the status was not taken as final.
            api.GetModuleQueryStatus(default, default, default, default).ReturnsForAnyArgs(_ => new ModuleQueryStatus { StatusCode = status }, _ => throw new Exception("polled again"));
            api.GetPostMutationStatus(default, default, default, default).ReturnsForAnyArgs(_ => new PostMutationStatusResult { StatusCode = status }, _ => throw new Exception("polled again"));
            api.GetModuleQueryData(default, default, default, default, default, default).ReturnsForAnyArgs(new GetModuleQueryDataResult { Items = [new ModuleQueryDataItem { Index = 0, Value = 5 }] });
            return new AnaplanDataProvider(api, NullLogger.Instance).GetModuleDataProvider("w", "m", 1);
        }
        AnaplanDataResult Load(IModuleDataProvider module) => module.LoadData(new AxisQuery([2], [[21]]), new AxisQuery([3], [[31]]), new AxisQuery([], []), CancellationToken.None);

        Assert.Contains($"ErrorCode '{QueryCode.QueryFailed}'", Assert.Throws<Exception>(() => Load(Module(QueryCode.QueryFailed))).Message);
        Assert.Contains($"ErrorCode '{QueryCode.QueryCancelled}'", Assert.Throws<Exception>(() => Module(QueryCode.QueryCancelled).PostData(new PostMutationRequest([2, 3]))).Message);
        Assert.Equal(5, Load(Module(QueryCode.QuerySucceededAfterRetries)).Data[0, 0]);
        Module(QueryCode.QuerySucceededAfterRetries).PostData(new PostMutationRequest([2, 3]));
    }
}
