/*
 * Runs the TM1 REST client against a local Tm1StandIn server that Tm1Fixture starts once and
 * shares across every test in this class. It checks listing, hierarchy reads, cell reads and
 * writes, processes, chores, rules functions, application folders and error handling. Cell writes
 * persist in that shared model, so a test that reads a total computes its expectation from current
 * values rather than from fixed numbers.
 */
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server.Tests;

/// <summary>
/// IClassFixture gives all tests here one fixture instance, so they share one server and its data.
/// </summary>
public class ServerTests : IClassFixture<Tm1Fixture>
{
    private readonly Tm1Fixture _tm1;

    public ServerTests(Tm1Fixture tm1) => _tm1 = tm1;

    [Fact]
    public void ConnectsWithBasicAndListsCubesAndDimensions()
    {
        var server = _tm1.Connect();
        Assert.True(server.Connected);
        // Sales is the model's only cube; its dimension order, Region then Measure, is kept in
        // both lists.
        Assert.Equal(new[] { "Sales" }, server.GetCubeList());
        Assert.Equal(new[] { "Region", "Measure" }, server.GetCubeDimensionList("Sales"));
        Assert.Equal(new[] { "Region", "Measure" }, server.Dimensions.Select(d => d.Name));
        // Exists matches "region" against "Region", so the lookup ignores case.
        Assert.True(server.Dimensions.Exists("region"));
    }

    [Fact]
    public void ReadsHierarchyWithParentsAndLevels()
    {
        var server = _tm1.Connect();
        var elements = server.GetDimensionElementsWithComponents("Region");
        var world = elements.Single(e => e.Name == "World");
        Assert.Equal(ElementType.Consolidated, world.Type);
        // World sits above Europe, which sits above the leaves, so World is at level 2 and leaves
        // are at level 0.
        Assert.Equal(2, world.Level);
        Assert.Equal(new[] { "Europe", "USA" }, world.Components.Select(c => c.ChildName));
        Assert.Equal(0, elements.Single(e => e.Name == "France").Level);
        // Levels 0, 1 and 2 make three levels in Region.
        Assert.Equal(3, server.DNLEV("Region"));
        Assert.Equal("Europe", Assert.Single(server.Dimensions.GetParentElements("Region", "France")).ParentName);
    }

    [Fact]
    public void ReadsAndWritesCellValues()
    {
        var server = _tm1.Connect();
        var sales = server.Cubes["Sales"];
        double Units(string region) => (double)sales.GetValue(new List<string> { region, "Units" }).Value;
        // Other tests write USA and Germany; France is written only here.
        var world = Units("World");
        // World consolidates Europe (France plus Germany) and USA, so it must equal the sum of the
        // three leaves whatever other tests have written.
        Assert.Equal(Units("France") + Units("Germany") + Units("USA"), world);

        sales.SetValues(new List<Tuple<List<string>, object>> { new(new List<string> { "France", "Price" }, 7.5) });
        var options = new CellRequestOptions { UpdateableStatus = true, ConsolidatedStatus = true, RuleDerivedStatus = true };
        // The status flags must be requested through the options for IsUpdateSupported to report a
        // leaf cell as writable and the consolidated Europe cell as not.
        Assert.True(sales.GetValue(new List<string> { "France", "Price" }, options: options).IsUpdateSupported());
        Assert.False(sales.GetValue(new List<string> { "Europe", "Price" }, options: options).IsUpdateSupported());
        var values = sales.GetValues(new List<List<string>> { new() { "France", "Price" }, new() { "France", "Note" } });
        // GetValues returns one value per address in request order; Note is a string measure, so
        // it comes back as text.
        Assert.Equal(new object[] { 7.5, "ok" }, values.Select(v => v.Value));

        var cellset = server.Cellsets.AddCellset("select {([Measure].[Measure].[Units]),([Measure].[Measure].[Note])} on 0, {([Region].[Region].[France])} on 1 from [Sales]");
        // Cells come back in column order for the single France row: Units, then Note.
        Assert.Equal(new object[] { 10.0, "ok" }, cellset.Cells.Select(c => c.Value));
        cellset.SetValues(new List<Tuple<int, object>> { new(0, 11) });
        cellset.Destroy();
        // Index 0 is France Units, so raising it from 10 to 11 raises World by exactly 1.
        Assert.Equal(world + 1, Units("World"));
    }

    [Fact]
    public async Task WritesCellsWhoseElementNamesHoldSpacesAndQuotes()
    {
        var model = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(model, """
            { "users": [ { "name": "admin", "password": "apple" } ],
              "dimensions": [ { "name": "Cost Center", "elements": [ { "name": "O'Neil Ltd" } ] }, { "name": "Measure", "elements": [ { "name": "Units" } ] } ],
              "cubes": [ { "name": "Cost Plan", "dimensions": [ "Cost Center", "Measure" ] } ] }
            """);
        // Port 0 lets the second server pick a free port, and Connect reads it back from
        // standIn.Port; await using stops the server when the test ends.
        await using var standIn = await TM1Server.Tm1StandIn.StartAsync(model, 0);
        var plan = _tm1.Connect(standIn: standIn).Cubes["Cost Plan"];

        // The element name holds a space and a single quote, and both must reach the server intact
        // for the read below to find the written 3.
        plan.SetValues(new List<Tuple<List<string>, object>> { new(new List<string> { "O'Neil Ltd", "Units" }, 3) });

        Assert.Equal(3.0, plan.GetValue(new List<string> { "O'Neil Ltd", "Units" }).Value);
    }

    [Fact]
    public void RunsProcessAndChore()
    {
        var server = _tm1.Connect();
        var result = server.Processes["SetUnits"].Execute(new List<KeyValuePair<string, string>> { new("pRegion", "USA"), new("pUnits", "8") });
        // ErrorMessage is passed as the assertion message, so a failed run shows the server's
        // reason.
        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(8.0, server.Cubes["Sales"].GetValue(new List<string> { "USA", "Units" }).Value);

        Assert.True(server.Chores["Nightly"].Execute().Succeeded);
        // The Nightly chore is expected to leave Germany Units at 42.
        Assert.Equal(42.0, server.Cubes["Sales"].GetValue(new List<string> { "Germany", "Units" }).Value);
    }

    [Fact]
    public void RulesFunctionsFollowTheElementModel()
    {
        var server = _tm1.Connect();
        // DIMIX is one-based and finds "france" regardless of case; 0 means the element is absent.
        Assert.Equal(3, server.DIMIX("Region", "france"));
        Assert.Equal(0, server.DIMIX("Region", "Spain"));
        Assert.Equal("C", server.DTYPE("Region", "Europe"));
        Assert.Equal("S", server.DTYPE("Measure", "Note"));
        // DTYPE codes: C is consolidated, S is string, and AS is a string attribute in the
        // attribute dimension.
        Assert.Equal("AS", server.DTYPE("}ElementAttributes_Region", "Currency"));
        Assert.Equal("Germany", server.ELCOMP("Region", "Europe", 2));
        // Asking for a component past the end gives an empty string, not an exception.
        Assert.Equal("", server.ELCOMP("Region", "Europe", 3));
        Assert.Equal(2, server.ELCOMPN("Region", "World"));
        Assert.Equal(1, server.ELLEV("Region", "Europe"));
        Assert.Equal("World", server.ELPAR("Region", "USA", 1));
        Assert.Equal(1, server.ELPARPN("Region", "France"));
        // The result is 1 when the first element is a child of the second, otherwise 0.
        Assert.Equal(1, server.ELISPAR_and_ELISCOMP("Region", "France", "Europe"));
        Assert.Equal(0, server.ELISPAR_and_ELISCOMP("Region", "USA", "Europe"));
        // "Germany" has seven characters.
        Assert.Equal(7, server.ELSLEN("Region", "Germany"));
        Assert.Equal(2, server.SUBSIZ("Region", "Europe"));
        Assert.Equal(5, server.SUBSIZ("Region", "All"));
        Assert.Equal("USA", server.GetElementAtIndex("Region", 5));
    }

    [Fact]
    public async Task ListsApplicationFoldersAndDocuments()
    {
        var server = _tm1.Connect();
        var folder = Assert.Single(await server.GetApplicationFolders("Applications"));
        Assert.Equal("Planning", folder.Name);
        Assert.Equal(1, folder.SubfolderCount);
        var document = Assert.Single(await server.GetApplicationDocuments("Applications/Planning/Reports"));
        Assert.Equal("Budget.xlsx", document.Name);
        Assert.Equal("Applications/Planning/Reports", document.ParentPath);
    }

    [Fact]
    public void ANameParsedAgain_IsKept()
    {
        var server = _tm1.Connect();
        // The Connection property is non-public, so reflection is used to reach the
        // RESTConnection.
        var connection = (RESTConnection)server.GetType().GetProperty("Connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server);
        var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(connection, CancellationToken.None, "CubeExists", "Cubes('Sales')?$select=Name").GetAwaiter().GetResult();
        task.ParseResponse();
        Assert.Equal("Sales", task.ParsedResponseValue);
    }

    [Fact]
    public void WrongPasswordAndUnknownCubeGiveTheClientsErrors()
    {
        Assert.Throws<ArgumentException>(() => _tm1.Connect(password: "wrong"));
        var server = _tm1.Connect();
        Assert.Null(server.Cubes["Nowhere"]);
        // An unknown cube gives null from the indexer, but the dimension list call throws.
        Assert.Throws<RESTResponseException>(() => server.GetCubeDimensionList("Nowhere"));
    }
}
