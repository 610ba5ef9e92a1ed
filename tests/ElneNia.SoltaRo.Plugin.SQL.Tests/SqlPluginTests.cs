/*
 * Exercises the SQL plugin's factory and its write-back formulas with no database behind them. The
 * constructor builds the plugin's service provider over a container that holds only a substituted
 * datasource repository. That repository answers for the connection Sales with a native connection
 * string aimed at a closed loopback port. Calculate places a formula in a new workbook next to the
 * value 250 in B1 and runs it through TestEvaluator. Each test can then inspect the formula object
 * the evaluator cached: the arguments it parsed, the repository lookup it made, and the
 * SqlNotConnectedException it recorded when the connect failed.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;

namespace ElneNia.SoltaRo.Plugin.SQL.Tests;

public class SqlPluginTests
{
    /// <summary>
    /// The substitute is set up only for the connection named Sales. A lookup by any other name
    /// gets NSubstitute's default answer.
    /// </summary>
    private readonly IDatasourceRepositoryService _connections = Substitute.For<IDatasourceRepositoryService>();
    private readonly SQLFactoryProvider _factory = new();
    private readonly IPluginServiceProvider _provider;

    public SqlPluginTests()
    {
        var services = new ServiceCollection().AddSingleton(_connections).BuildServiceProvider();
        // CreateServiceProvider is reached through the IPluginFactory interface. The result is
        // later cast to SQLServiceProvider and handed to formulas by the substituted host.
        _provider = ((IPluginFactory)_factory).CreateServiceProvider(services, NullLogger.Instance);
        // Nothing listens on this loopback port: the connection has no server.
        _connections.GetConnection<ISQLStoredConnectionRw>("Sales").Returns(new SqlNativeStoredConnection
        {
            FriendlyName = "Sales",
            ConnectionString = "Data Source=127.0.0.1,1;Connect Timeout=2;Encrypt=false"
        });
    }

    private async Task<TestEvaluator> Calculate(string formula)
    {
        var host = Substitute.For<IPluginServiceProviderHostRw>();
        // Formulas ask their host for the SQLServiceProvider, so the substitute returns the
        // provider the constructor built. The cast throws if the factory created a provider of
        // another type.
        host.GetPluginServiceProvider<SQLServiceProvider>().Returns((SQLServiceProvider)_provider);
        var workbook = new Workbook();
        // B1 holds 250 so that a formula argument referring to B1 can be checked as the number it
        // read, as the upsert test does with "250".
        workbook.Worksheets[0].Cells["B1"].PutValue(250);
        workbook.Worksheets[0].Cells["A1"].Formula = formula;
        var evaluator = new TestEvaluator(host);
        await evaluator.Run(_provider, workbook);
        return evaluator;
    }

    [Fact]
    public async Task Factory_RegistersAsAPluginWithTheSqlQueryParameter()
    {
        Assert.Null(_provider.CreateExportProvider("export_file", NullLogger.Instance));
        var info = Assert.Single(_factory.GetPluginParameterInfos());
        Assert.Equal(("SQL Query", typeof(SQLValueModel)), (info.ParameterName, info.ParameterType));

        // The import string joins the connection name and the query with four hashes. The export
        // string puts "SQL|" in front of the same pair, so a round trip through GetSaveModel and
        // CreateParameterInstance gives back an equal value.
        var imported = (SQLValueModel)await _factory.ImportParameterValue(null!, "SQL", "Sales####SELECT Region FROM Sales");
        Assert.Equal(("Sales", "SELECT Region FROM Sales"), (imported.Connection, imported.SQLQuery));
        var restored = (SQLValueModel)_factory.CreateParameterInstance(imported.GetSaveModel());
        Assert.Equal("SQL|Sales####SELECT Region FROM Sales", await restored.GetExportString(null!));
        // An API parameter of type SQLQuery carries the connection and the query separately. The
        // resolved model must hold the same two values as an imported one.
        var resolved = (SQLValueModel)await _provider.ResolveApiParameter(new ApiParameter { Type = ApiParameterTypeEnum.SQLQuery, Connection = "Sales", Value = "SELECT 1" });
        Assert.Equal(("Sales", "SELECT 1"), (resolved.Connection, resolved.SQLQuery));
    }

    [Fact]
    public async Task RwSql_ReadsItsConnectionAndIsRefusedWithoutAServer()
    {
        // B3:C5 is the formula's first argument. The formula still looks up Sales in the
        // repository before the connect attempt fails, which the Received check below confirms.
        var evaluator = await Calculate("=RWSQL(B3:C5,\"Sales\",\"SELECT Region, Amount FROM Sales\")");
        var formula = Assert.Single(evaluator.Formulas.GetAllFormulas());
        _connections.Received().GetConnection<ISQLStoredConnectionRw>("Sales");
        Assert.IsType<SqlNotConnectedException>(formula.Exception);
    }

    [Fact]
    public async Task RwSqlUpsert_ReadsItsArgumentsAndIsRefusedWithoutAServer()
    {
        // The arguments are the connection, the table, the id column and its value, then column
        // and value pairs. B1 is read as 250, and "North" stays a string.
        var evaluator = await Calculate("=RWSQLUPSERT(\"Sales\",\"dbo.Sales\",\"Id\",7,\"Amount\",B1,\"Region\",\"North\")");
        var formula = Assert.Single(evaluator.Formulas.GetFormulas<RWSQLUPDATEFormula>());
        Assert.Equal(("Sales", "dbo.Sales", "Id", "7"), (formula.ConnectionName, formula.Table, formula.IDColumnName, formula.IDColumnValue.ToString()));
        Assert.Equal(new[] { "Amount", "Region" }, formula.UpdateColumns);
        Assert.Equal(new[] { "250", "North" }, formula.UpdateValues.Select(x => x.ToString()));
        Assert.IsType<SqlNotConnectedException>(formula.Exception);
        // Once the connect has failed, the formula's tuple log reports the status Error.
        Assert.Equal("Error", formula.GetTupleLog().Status);

        var noString = new SqlNativeStoredConnection();
        // A native connection with no connection string throws a plain Exception from Connect. The
        // test recognises it only by its message.
        Assert.Equal("A Connection String is required.", Assert.Throws<Exception>(() => noString.Connect("SELECT 1")).Message);
    }
}
