/*
 * Integration tests that drive the TM1 plugin's connections, metadata lists, workbook formulas,
 * parameters, cube export and report provider against a TM1 server on the Planning connection.
 * That server's Sales cube spans Region then Measure. Most tests use the inherited Provider and
 * Repository. Tests that need a changed model load model.json, edit it, write it to a temp file,
 * start a TM1 server from it and point the single stored connection's Port at it, so every later
 * connection reaches that server. Workbook tests put formulas into an empty in-memory xlsx and
 * calculate it through the one calculation service, linked to a TestEvaluator. Writes are checked
 * through Units, which reads with a provider other than the one that wrote.
 */
using System.Data;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Export;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider;
using ElneNia.TM1.REST.AdminHost;
using ElneNia.Utils.Service;
using Bunit;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.UI;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NSubstitute;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;

namespace ElneNia.SoltaRo.Plugin.TM1.Tests;

public class PluginJobTests : TestHost
{
    /// <summary>A cell of the Sales cube as a new login reads it.</summary>
    private double Units(string region)
    {
        // A new provider logs in again, so the value read back is the one the server holds after
        // another provider's write, whatever the writing provider may keep. The using disposes it
        // once the cell is read.
        using var provider = NewProvider();
        var tm1 = provider.GetTM1Provider("Planning");
        var tuple = new Services.TupleQuery.Tm1Tuple("Sales", true);
        // Items are added in the cube's dimension order, Region then Measure, as the editors test
        // asserts; for region "France" the tuple is (France, Units).
        foreach (var element in new[] { region, "Units" })
            tuple.AddItem(tm1, tm1.GetCubeDimensionList("Sales"), element);
        return Convert.ToDouble(tm1.GetCubeValue("Sales", tuple));
    }

    [Fact]
    public async Task A_stored_connection_tests_good_with_the_right_password_and_fails_with_a_wrong_one()
    {
        // The right password must pass without throwing; the HAR logging factory and logger are
        // null implementations, so nothing is recorded.
        await NewConnection("apple").TestConnection(NullLogger.Instance, new NullHarLoggingFactory());
        // ThrowsAnyAsync accepts any exception type, so the test only needs the wrong password to
        // fail somehow, not with one particular exception.
        await Assert.ThrowsAnyAsync<Exception>(() => NewConnection("plum").TestConnection(NullLogger.Instance, new NullHarLoggingFactory()));
    }

    [Fact]
    public void The_impersonating_plugin_lists_the_users_of_its_connection()
    {
        var stored = NewConnection("apple");
        // The impersonating connection copies address, port, system and credentials from a working
        // stored connection, so it reaches the same server with only its type changed.
        var connection = new TM1StoredImpersonatingConnection
        {
            Id = "users", FriendlyName = "Users", Enabled = true, Address = stored.Address, Port = stored.Port,
            System = stored.System, Username = stored.Username, Password = stored.Password
        };
        // A repository of its own holds only this connection, so the users listed can only come
        // from it.
        var repository = new Connections();
        repository.AddConnection(connection);
        var services = new ServiceCollection()
            .AddSingleton<IDatasourceRepositoryService>(repository)
            .AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory())
            .BuildServiceProvider();
        // The factory gets a container with just the repository and a HAR logging factory; the
        // cast to TM1ServiceProvider gives access to GetTM1Provider, and the using disposes the
        // provider.
        using var provider = (TM1ServiceProvider)new TM1FactoryProvider().CreateServiceProvider(services, NullLogger.Instance);

        // Two names in this order must come back: the model has exactly these two users.
        Assert.Equal(["admin", "planner"], provider.GetTM1Provider("Planning").GetUserList().Select(x => x.Name));
    }

    [Fact]
    public void The_editors_list_cubes_dimensions_elements_and_attributes()
    {
        var connection = Repository.GetConnection<TM1StoredConnection>("Planning");
        // The cube list read through a Parameters connection must hold just Sales; the arguments
        // true and null are passed as they stand.
        Assert.Equal(["Sales"], connection.Connect(ConnectionTypeEnum.Parameters, NullLogger.Instance, new NullHarLoggingFactory()).GetCubeList(true, null));
        var tm1 = Provider.GetTM1Provider("Planning");
        Assert.Equal(["Region", "Measure"], tm1.GetCubeDimensionList("Sales"));
        var metadata = Provider.GetPASubsetService("Planning");
        // The PA subset service must report the same dimensions in the same order as the TM1
        // provider on the line above.
        Assert.Equal(["Region", "Measure"], metadata.GetDimensionNames());
        // Assert.Single also proves Region has exactly one attribute, named Currency.
        Assert.Equal("Currency", Assert.Single(metadata.GetElementAttributesForDimension("Region")).Name);
        // Five elements, the consolidation Europe among them.
        Assert.Equal(5, tm1.GetDimensionElementCount("Region"));
    }

    [Fact]
    public async Task A_report_workbook_calculates_to_the_server_values_and_writes_back_through_DBS()
    {
        using var source = new MemoryStream();
        // An empty workbook is saved as xlsx and loaded back through AsposeUtils, so the formulas
        // go into a workbook loaded the way the plugin loads one.
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = AsposeUtils.LoadWorkbook(source);
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].Formula = "=DBRW(\"Planning:Sales\",\"France\",\"Units\")";
        cells["A2"].Formula = "=DBRW(\"Planning:Sales\",\"Europe\",\"Units\")";
        cells["A3"].Formula = "=DBRA(\"Planning:Region\",\"France\",\"Currency\")";
        cells["A4"].Formula = "=ELPAR(\"Planning:Region\",\"France\",1)";
        cells["A5"].Formula = "=DIMNM(\"Planning:Region\",3)";
        // SUBNM takes the second element of the subset Europe. The subsets test shows that subset
        // as France then Germany, so A6 should be Germany.
        cells["A6"].Formula = "=SUBNM(\"Planning:Region\",\"Europe\",2)";
        // DBS only writes when ProcessInput runs after calculation; the calculation itself does
        // not change the server.
        cells["A7"].Formula = "=DBS(7,\"Planning:Sales\",\"USA\",\"Units\")";
        cells["A8"].Formula = "=DBRW(\"Planning:Sales\",\"Germany\",\"Units\")";
        cells["A9"].Formula = "=DBRW(\"Planning:Sales\",\"France\",\"Price\")";
        cells["A10"].Formula = "=DBRW(\"Planning:Sales\",\"Atlantis\",\"Units\")";
        cells["A11"].Formula = "=DBRW(\"Planning:Sales\",\"France\")";
        // The evaluator is passed to GetCalculationServices and then gets the resulting services
        // back, so each refers to the other before Calculate.
        var evaluator = new TestEvaluator(this);
        var services = await Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);

        await services.Single().Calculate(workbook, new NullArchiveLogger(), CancellationToken.None);

        Assert.Equal(10d, Convert.ToDouble(cells["A1"].Value));
        // Europe consolidates France 10 and Germany 20, so its Units cell is 30.
        Assert.Equal(30d, Convert.ToDouble(cells["A2"].Value));
        Assert.Equal("EUR", cells["A3"].StringValue);
        Assert.Equal("Europe", cells["A4"].StringValue);
        // DIMNM by index 3 on Region gives France, ELPAR's first parent of France gives Europe,
        // and DBRA reads France's Currency, EUR.
        Assert.Equal("France", cells["A5"].StringValue);
        Assert.Equal("Germany", cells["A6"].StringValue);
        Assert.Equal(20d, Convert.ToDouble(cells["A8"].Value));
        // An element the dimension lacks and a missing dimension give errors, not values.
        Assert.Equal("#VALUE!", cells["A10"].StringValue);
        Assert.Equal("#VALUE!", cells["A11"].StringValue);
        // The DBRWs vary in two dimensions, so one crosstab query answers them all.
        var calls = Provider.GetTM1Provider("Planning").CallCounter;
        Assert.True(calls.ContainsKey("GetCellset"));
        Assert.False(calls.ContainsKey("GetCubeValuesInBulk"));

        // ProcessInput after Calculate pushes the DBS in A7, so USA's Units become 7, read back
        // through a new login.
        services.Single().ProcessInput(workbook, new NullArchiveLogger(), CancellationToken.None);
        Assert.Equal(7d, Units("USA"));
    }

    [Fact]
    public async Task OOGETCLIENTNAMEONSERVER_gives_the_user_of_the_session_and_without_a_server_an_error()
    {
        using var source = new MemoryStream();
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = AsposeUtils.LoadWorkbook(source);
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].Formula = "=OOGETCLIENTNAMEONSERVER(\"Planning\")";
        // The second call names no server, so it has no connection to ask.
        cells["A2"].Formula = "=OOGETCLIENTNAMEONSERVER()";
        var evaluator = new TestEvaluator(this);
        var services = await Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);

        await services.Single().Calculate(workbook, new NullArchiveLogger(), CancellationToken.None);

        // With no server named and none to fall back on, the function's own error is raised.
        Assert.Equal("admin", cells["A1"].StringValue);
        // The error is looked for among the formulas the evaluator collected, not in the cell.
        Assert.Contains(evaluator.GetAllFormulas(), x => x.Exception is Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingServerException);
    }

    [Fact]
    public async Task TM1ELLIST_lists_the_values_of_the_alias_it_is_given()
    {
        // The shipped model with an alias Code on Region, served by a stand-in of its own.
        var model = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json")));
        // The first dimension in model.json is Region; its attributes get an alias Code, and
        // France and Germany get the values FR and DE.
        var region = model["dimensions"]![0]!;
        ((Newtonsoft.Json.Linq.JArray)region["attributes"]!).Add(Newtonsoft.Json.Linq.JObject.FromObject(new { name = "Code", type = "Alias" }));
        region["attributeValues"]!["France"]!["Code"] = "FR";
        region["attributeValues"]!["Germany"]!["Code"] = "DE";
        var path = Path.GetTempFileName();
        File.WriteAllText(path, model.ToString());
        // The server is started from the temp file, which is deleted once StartAsync has returned.
        await using var aliased = await TM1Server.Tm1StandIn.StartAsync(path);
        File.Delete(path);
        Repository.GetConnections<TM1StoredConnection>().Single().Port = aliased.Port;
        using var source = new MemoryStream();
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = AsposeUtils.LoadWorkbook(source);
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].Formula = "=TM1ELLIST(\"Planning:Region\",\"Europe\",\"\",\"Code\",0,\"\",0)";
        var evaluator = new TestEvaluator(this);
        var services = await Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);

        await services.Single().Calculate(workbook, new NullArchiveLogger(), CancellationToken.None);

        // The host spills the rows; here they are read off the formula.
        var rows = (object[][])evaluator.GetAllFormulas().Single().Result;
        // Europe's children, France then Germany, give FR then DE.
        Assert.Equal(["FR", "DE"], rows.Select(x => x[0]));
    }

    [Fact]
    public void A_child_added_to_a_rollup_adds_its_value_to_the_consolidation()
    {
        // A TM1 connection is needed here, not a Parameters one, because the wrapper writes
        // metadata and cube values.
        var server = Repository.GetConnections<TM1StoredConnection>().Single().Connect(ConnectionTypeEnum.TM1, NullLogger.Instance, new NullHarLoggingFactory());
        var wrapper = new Services.API.NativeRestTM1MetadataWrapper(server);

        // Spain becomes a child of Europe before its value is set, so the write lands in a leaf
        // that already rolls up.
        wrapper.SetChildElement("Region", "Europe", "Spain");
        wrapper.SetValueToCube(4d, "Sales", ["Spain", "Units"], false);
        // The writing session is closed before the check, and the check reads through a new login.
        server.Disconnect();

        // Europe was France 10 plus Germany 20; Spain's 4 makes 34.
        Assert.Equal(34d, Units("Europe"));
    }

    [Fact]
    public async Task Reading_the_job_queue_deletes_its_cellset_also_when_a_ReadyToRun_write_fails()
    {
        // The shipped model with a legacy job queue cube whose first row, a consolidation, takes
        // no ReadyToRun write, served by a stand-in of its own.
        var model = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json")));
        var dimensions = (Newtonsoft.Json.Linq.JArray)model["dimensions"]!;
        // The job id dimension has the consolidation All Jobs over Job1 with weight 1, so the
        // cube's first row is a consolidation.
        dimensions.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
        {
            name = "}SoltaRo__Queued Job Id", elements = new[] { new { name = "All Jobs" }, new { name = "Job1" } },
            edges = new[] { new { parent = "All Jobs", child = "Job1", weight = 1 } }
        }));
        dimensions.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
        {
            name = "}SoltaRo__Queued Job Details", elements = new[] { "Servers", "Parameters", "Notification List", "ReadyToRun" }.Select(x => new { name = x })
        }));
        ((Newtonsoft.Json.Linq.JArray)model["cubes"]!).Add(Newtonsoft.Json.Linq.JObject.FromObject(new { name = "}SoltaRo__Queued Jobs", dimensions = new[] { "}SoltaRo__Queued Job Id", "}SoltaRo__Queued Job Details" } }));
        var path = Path.GetTempFileName();
        File.WriteAllText(path, model.ToString());
        await using var queue = await TM1Server.Tm1StandIn.StartAsync(path);
        File.Delete(path);
        Repository.GetConnections<TM1StoredConnection>().Single().Port = queue.Port;
        var server = Repository.GetConnections<TM1StoredConnection>().Single().Connect(ConnectionTypeEnum.TM1, NullLogger.Instance, new NullHarLoggingFactory());

        // The empty string is passed as it stands; the call must return a list and not throw,
        // though the ReadyToRun write on All Jobs fails.
        Assert.NotNull(new Services.API.NativeRestTM1MetadataWrapper(server).GetQueuedJobs(""));

        // Count is unsigned, hence 0u; zero means the cellset opened to read the queue was deleted
        // on the server.
        Assert.Equal(0u, server.Cellsets.Count);
        server.Disconnect();
    }

    [Fact]
    public async Task A_dimension_parameter_resolves_its_elements()
    {
        // The value names server Planning, dimension Region and the elements France;USA, which
        // resolve to those two in that order.
        var dimension = await new TM1FactoryProviderRw().ImportParameterValue(this, "PADIM", "Planning:Region::France;USA");
        Assert.Equal(["France", "USA"], await dimension.GetItems(this));
    }

    [Fact]
    public async Task Subsets_are_listed_and_MDX_and_subset_parameters_resolve_their_values()
    {
        Assert.Contains("Europe", Provider.GetPASubsetService("Planning").GetSubsets("Region"));

        // A subset parameter on Region with the value Europe resolves to the subset's members.
        var subset = await ResolveApiParameter(new ApiParameter { Type = ApiParameterTypeEnum.Subset, Server = "Planning", Dimension = "Region", Value = "Europe" });
        Assert.Equal(["France", "Germany"], await subset.GetItems(this));

        // The MDX set of Europe's children must give the same two elements as the subset Europe
        // above.
        var mdx = await ResolveApiParameter(new ApiParameter { Type = ApiParameterTypeEnum.MDX, Server = "Planning", Dimension = "Region", Value = "{[Region].[Region].[Europe].Children}" });
        Assert.Equal(["France", "Germany"], await mdx.GetItems(this));
    }

    [Fact]
    public async Task An_active_form_fills_one_row_per_member_with_its_values_under_a_subset_title()
    {
        using var source = new MemoryStream();
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = AsposeUtils.LoadWorkbook(source);
        // The form's data range is a name of its sheet, as the add-in writes it.
        workbook.Worksheets.Names[workbook.Worksheets.Names.Add("Sheet1!TM1RPTDATARNG1")].RefersTo = "=Sheet1!$10:$10";
        var cells = workbook.Worksheets[0].Cells;
        // The title is the subset Big (France and USA), so its values are the subset's totals.
        cells["C2"].PutValue("Big");
        // A1 holds the view of Sales on Planning, with the Region title taken from C2.
        cells["A1"].Formula = "=TM1RPTVIEW(\"Planning:Sales:1\",0,TM1RPTTITLE(\"Planning:Region\",$C$2))";
        // The row formula's MDX set lists Units and Price, so the form should fill one row for
        // each.
        cells["A10"].Formula = "=TM1RPTROW($A$1,\"Planning:Measure\",\"\",\"\",\"\",0,\"{[Measure].[Units],[Measure].[Price]}\")";
        // The DBRW refers to the view in A1, the title in C2 and the row member in column A.
        cells["B10"].Formula = "=DBRW($A$1,$C$2,$A10)";
        var evaluator = new TestEvaluator(this);
        var services = await Provider.GetCalculationServices(null, null, evaluator);
        evaluator.SetCalcService(services);

        await services.Single().Calculate(workbook, new NullArchiveLogger(), CancellationToken.None);

        // A12 stays empty, so the form stops after the two members.
        Assert.Equal(["Units", "Price", ""], new[] { "A10", "A11", "A12" }.Select(x => cells[x].StringValue));
        // Units for Big are 15, France's 10 plus the USA's units. Price for Big is 0.
        Assert.Equal([15d, 0d], new[] { "B10", "B11" }.Select(x => Convert.ToDouble(cells[x].Value)));
    }

    [Fact]
    public void The_cube_export_writes_the_rows_into_the_cube()
    {
        var settings = new PropertyStorageBag(new SavePropertyStorageBag());
        settings.SetProperty("ServerName", "Planning");
        settings.SetProperty("CubeName", "Sales");
        // Region takes each row's Fields.Region column. Measure is fixed to Units. The cell value
        // comes from Fields.Value.
        settings.SetProperty("DIM.Region", "Fields.Region");
        settings.SetProperty("DIM.Measure", "Units");
        settings.SetProperty("MeasureField", "Fields.Value");
        var data = new DataTable();
        data.Columns.Add("Fields.Region");
        data.Columns.Add("Fields.Value");
        // The value goes in as the string "21", and Units reads it back as the number 21.
        data.Rows.Add("Germany", "21");

        CreateExportProvider(ExportTm1CubeService.ExportId).Export(settings, data);

        Assert.Equal(21d, Units("Germany"));
    }

    [Fact]
    public async Task The_application_folder_provider_lists_folders_and_loads_a_workbook()
    {
        var reports = CreateReportProvider(new AppFolderReportProviderSettings { ProviderInstanceID = "apps" });
        // The root holds exactly one folder, and that folder holds exactly one, Planning; Reports
        // is Planning's only subfolder.
        var server = Assert.Single(await reports.GetFolders());
        var planning = Assert.Single(await reports.GetFolders(server));
        Assert.Equal("Planning", planning.Name);
        Assert.Equal("Reports", Assert.Single(await reports.GetFolders(planning)).Name);
        // Sales.xlsx is chosen by name among Planning's files, so other files may sit beside it.
        var file = (await reports.GetFiles(planning)).Single(x => x.Filename == "Sales.xlsx");

        // The stream factory is disposed after the workbook's cells have been read.
        using var streams = new StreamFactory();
        var cells = (await reports.LoadWorkbook(streams, file)).Workbook.Worksheets[0].Cells;
        Assert.Equal("France", cells["A1"].StringValue);
        Assert.Equal(10d, Convert.ToDouble(cells["B1"].Value));
    }

    [Fact]
    public async Task The_admin_host_server_list_fills_the_connection_view_list()
    {
        // The view asks only for the admin host's address and uses the admin host's default port.
        await using var adminHost = await TM1Server.Tm1StandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"), (int)AdminServerConnectionConfiguration.DefaultPortNoSsl);
        using var ui = new BunitContext();
        // Loose mode lets JavaScript calls the test has not set up pass instead of failing the
        // render.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var notify = Substitute.For<IUserNotifyService>();
        notify.ShowPrompt(default, default).ReturnsForAnyArgs("127.0.0.1");
        ui.Services.AddSingleton<ILogger>(NullLogger.Instance)
            .AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory())
            .AddSingleton<IDatasourceRepositoryService>(Repository)
            .AddSingleton(notify)
            .AddSingleton(Substitute.For<ISideBarService>())
            .AddSingleton(Substitute.For<IServerLicenseProvider>());
        var connection = Repository.GetConnections<TM1StoredConnection>().Single();
        var view = ui.Render<PaConnectionView>(p => p.Add(x => x.ConnectionId, connection.Id));

        // InvokeAsync runs the load on the renderer's dispatcher, as a click in the page would.
        await view.InvokeAsync(view.Instance.LoadFromAdminHost);

        Assert.Equal("Planning", Assert.Single(view.Instance.DatabaseItems).Name);
        // Loading also writes the server's port into the stored connection.
        Assert.Equal(adminHost.Port, connection.Port);
    }
}
