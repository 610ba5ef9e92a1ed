/*
 * An xUnit class fixture that serves the Anaplan plugin from an AnaplanStandIn server loaded with
 * model.json. InitializeAsync gives the plugin's factory a substituted repository whose connection
 * logs in with "pear". It then makes the substituted plugin host return the resulting
 * AnaplanServiceProvider. ViewWorkbook builds a one-sheet workbook whose named header ranges and
 * web extension property describe one view of the module. TestEvaluator turns each ANAPLANINPUT
 * call of a recalculation into a new ANAPLANINPUTFormula and keeps it, so that its substituted
 * evaluator service can hand the formulas to the plugin.
 */
using AnaplanApi;
using Aspose.Cells;
using Aspose.Cells.WebExtensions;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Anaplan.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Tests;

/// <summary>
/// The host's side: the stand-in service, a stored connection to it, and the plugin's service
/// provider as the host creates it through the plugin's factory.
/// </summary>
public sealed class AnaplanHost : IAsyncLifetime
{
    /// <summary>
    /// Tests use these ids to address the model, and ViewWorkbook writes them into the view JSON.
    /// </summary>
    public const string Workspace = "8a81b01c7a3f4e2d9b6c5d4e3f2a1b0c";
    public const string Model = "75A40874E6B64FA3AE0C1EB4A8F0F6C0";
    public const long Module = 102000000001;

    public AnaplanStandIn Server { get; private set; }
    public AnaplanFactoryProvider Factory { get; } = new();
    public AnaplanServiceProvider Provider { get; private set; }
    public IPluginServiceProviderHostRw Host { get; } = Substitute.For<IPluginServiceProviderHostRw>();

    public async Task InitializeAsync()
    {
        Server = await AnaplanStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"));
        var repository = Substitute.For<IDatasourceRepositoryService>();
        // Returns is given one value, so every name gets the same connection object built here.
        repository.GetConnection<AnaplanStoredConnection>(Arg.Any<string>()).Returns(Connection("pear"));
        repository.HasConnections<AnaplanStoredConnection>().Returns(true);
        var services = new ServiceCollection().AddSingleton(repository).AddSingleton<ICWHarLoggingFactory>(NullHarLoggingFactory.Instance).BuildServiceProvider();
        Provider = (AnaplanServiceProvider)Factory.CreateServiceProvider(services, NullLogger.Instance);
        // Only the AnaplanServiceProvider type argument is configured. Other type arguments get
        // NSubstitute's default answer.
        Host.GetPluginServiceProvider<AnaplanServiceProvider>().Returns(Provider);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>
    /// Endpoint is empty, and Host and AuthEndpoint come from the running server.
    /// </summary>
    public AnaplanStoredConnection Connection(string password) => new()
    {
        Host = Server.BaseAddress, AuthEndpoint = Server.AuthEndpoint, Endpoint = "",
        Username = "planner@example.com", Password = password
    };

    /// <summary>
    /// A workbook as the add-in leaves it: a view of Units by Region (rows) and Product (columns),
    /// its headers as CHOOSE formulas in named ranges, and =ANAPLANINPUT(B3) in E6.
    /// </summary>
    public static Workbook ViewWorkbook()
    {
        var workbook = new Workbook();
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Revenue";
        // CHOOSE(1, …) picks its first option, so A3 shows the member id "201", not the name
        // "North".
        sheet.Cells["A3"].Formula = "=CHOOSE(1,\"201\",\"North\")";
        sheet.Cells["A4"].Formula = "=CHOOSE(1,\"202\",\"South\")";
        sheet.Cells["B2"].Formula = "=CHOOSE(1,\"301\",\"Apples\")";
        sheet.Cells["C2"].Formula = "=CHOOSE(1,\"302\",\"Pears\")";
        sheet.Cells["E6"].Formula = "=ANAPLANINPUT(B3)";
        // Row ids 201 and 202 in A3:A4 and column ids 301 and 302 in B2:C2 frame the data cells
        // B3:C4.
        sheet.Cells.CreateRange("A3:A4").Name = "AnaplanRowHeader_v_1";
        sheet.Cells.CreateRange("B2:C2").Name = "AnaplanColHeader_v_1";
        // The test expects "Line Items - Units" in E4 after calculation.
        sheet.Cells.CreateRange("E1:E4").Name = "AnaplanDescription_v_1";
        var extension = new WebExtension();
        // In a $$ raw string single braces stay literal JSON and {{…}} interpolates. The member
        // ids in rows and columns match the header cells, and the page holds member 401.
        extension.Properties.Add(new WebExtensionProperty { Name = "anaplanViews", Value = $$"""
            [{ "id": "v-1", "sheet": "Revenue", "name": "Units", "workspaceId": "{{Workspace}}", "modelId": "{{Model}}",
               "modelName": "Budget", "moduleId": {{Module}}, "moduleName": "Revenue",
               "rows": [{ "dimensionId": 101000000001, "memberIds": [201, 202] }],
               "columns": [{ "dimensionId": 101000000002, "memberIds": [301, 302] }],
               "pages": [{ "dimensionId": {{Module}}, "memberIds": [401] }] }]
            """ });
        workbook.Worksheets.WebExtensions.Add(extension);
        return workbook;
    }
}

/// <summary>
/// The host's evaluator: each ANAPLANINPUT call of the workbook becomes a formula object, kept in
/// its formula list.
/// </summary>
public class TestEvaluator : AbstractCalculationEngine
{
    /// <summary>
    /// Cleared by Recalculate, so it holds only the latest pass.
    /// </summary>
    public List<ANAPLANINPUTFormula> Formulas { get; } = [];
    public IEvaluatorService Service { get; } = Substitute.For<IEvaluatorService>();

    /// <summary>
    /// The lambda makes each call return a copy of the list as it is at call time.
    /// </summary>
    public TestEvaluator() => Service.Formulas.GetFormulas<ANAPLANINPUTFormula>().Returns(_ => Formulas.ToList());

    public void Recalculate(Workbook workbook, IPluginServiceProviderHostRw host)
    {
        Formulas.Clear();
        // Set before calculating because Calculate passes it to every formula's Initialize.
        _host = host;
        workbook.CalculateFormula(new CalculationOptions { CustomEngine = this });
    }

    private IPluginServiceProviderHostRw _host;

    public override void Calculate(CalculationData data)
    {
        // Other functions are skipped without setting CalculatedValue.
        if (AsposeUtils.CleanUpElneNiaCustomFunctionName(data.FunctionName).ToUpper() != "ANAPLANINPUT") return;
        var raw = Enumerable.Range(0, data.ParamCount).Select(data.GetParamValue).ToList();
        var values = raw.Select(x => x.GetLiteralValue(data.Workbook)).ToList();
        var formula = new ANAPLANINPUTFormula();
        // Added before Load, so a formula that fails is still listed, carrying its error.
        Formulas.Add(formula);
        formula.Initialize(_host, Service, null);
        try
        {
            formula.Load("", "ANAPLANINPUT", raw, Enumerable.Range(0, data.ParamCount).Select(data.GetParamText).ToList(), values, data.Cell);
            formula.ParseParameters(values);
            // Unlike a CanEvaluate check, Evaluate always runs here.
            formula.Evaluate();
        }
        catch (Exception ex)
        {
            formula.SetError(ex);
        }
        data.CalculatedValue = formula.Result;
    }
}
