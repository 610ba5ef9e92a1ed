/*
 * Tests the journal features at three depths. JournalTests checks SqlServerQueryBuilder's SQL
 * fragments and parameters, the Excel export read back through Aspose.Cells, and
 * SoltaRoPrepareEntriesResult against a substituted OLAP connection. JournalServiceTests drives
 * SoltaRoDataService end to end: InitializeAsync writes Model to a temp file, starts Tm1StandIn on
 * it and SqlServerStandIn on a temp database, has NSubstitute repositories hand out both
 * connections and a GL cube configuration, and stores that cube with PutSoltaRoCube before the
 * test body runs. Its readonly metadata fields are the objects handed to SetMetadata, and tests
 * edit them before calling the service. JournalDatabaseTests calls SqlServerMetadataWrapper
 * directly, and xUnit's per-test class instance gives each test fresh servers and files.
 */
using System.Data;
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using NSubstitute;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using SqlServer;
using TM1Server;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

// The SQL side of listing journals: the journals service hands the user's filters and sort to this
// builder, whose SQL takes every filter value as a parameter.
public class JournalTests
{
    /// <summary>
    /// Builds the query pieces without a database: only the builder's generated strings and
    /// parameter list are checked.
    /// </summary>
    [Fact]
    public void JournalList_FiltersAndSortBecomeParameterisedSql()
    {
        // The third constructor argument is null and the fourth is 100; the three filters sit at
        // positions 0, 1 and 2, and each position becomes the suffix of that filter's parameter
        // names.
        var builder = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.BeginsWith, FilterParameter1 = "JE" },
            new() { FilterType = JournalEntryFilterType.LastUpdated, FilterOption = JournalEntryFilterOption.Between, FilterParameter1 = "2026-01-01", FilterParameter2 = "2026-01-31" },
            new() { FilterType = JournalEntryFilterType.EntryLineComment, FilterOption = JournalEntryFilterOption.DoesNotContain, FilterParameter1 = "x" }
        }, new JournalEntrySortOption { SortType = JournalEntrySortType.EntryDateSort, SortAscending = false }, null, 100);

        // Filter 0 (BeginsWith) yields one parameter, @FilterParam1_0, with the '%' appended in
        // SQL rather than in the value; filter 1 (Between) yields @FilterParam1_1 and
        // @FilterParam2_1. The entry-line comment filter is absent here because it goes to
        // LineWhereClauseItems instead.
        Assert.Equal(new[]
        {
            "[JournalEntries].[EntryNumber] like @FilterParam1_0 + '%'",
            "[JournalEntries].[LastUpdated] between @FilterParam1_1 and @FilterParam2_1"
        }, builder.WhereClauseItems);
        // COALESCE turns a NULL comment into '' so that NOT LIKE is true for lines without a
        // comment; a plain NULL NOT LIKE would be unknown in SQL and drop those lines.
        Assert.Equal("COALESCE([JournalEntryLines].[Comment], '') not like '%' + @FilterParam1_2 + '%'", Assert.Single(builder.LineWhereClauseItems));
        // EntryDateSort orders by the LastUpdated column, SortAscending false gives desc, and the
        // leading space lets the clause be appended directly to the query text.
        Assert.Equal(" order by [JournalEntries].[LastUpdated] desc", builder.SortClause);

        // Keyed by name so each assertion picks its parameter regardless of the order in which the
        // builder added them.
        var parameters = builder.QueryParameters.ToDictionary(parameter => parameter.ParameterName);
        Assert.Equal("JE", parameters["@FilterParam1_0"].Value);
        // The date filter's parameter is typed DateTime, not text, so the end value is parsed
        // before it reaches SQL.
        Assert.Equal(SqlDbType.DateTime, parameters["@FilterParam2_1"].SqlDbType);
        // The parsed end value carries no time of day, i.e. midnight at the start of that day.
        Assert.Equal(new DateTime(2026, 1, 31), parameters["@FilterParam2_1"].Value);
    }

    /// <summary>
    /// EntryNumberList is the one filter shown here whose values are written into the SQL text
    /// instead of parameters.
    /// </summary>
    [Fact]
    public void EntryNumberListFilter_InlinesQuotedNumbersAndRefusesBadJson()
    {
        // FilterParameter1 holds a JSON array of entry numbers; one of them contains a single
        // quote.
        var list = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumberList, FilterParameter1 = "[\"JE/1\",\"O'B\"]" }
        }, null, null, 100);
        // Each number becomes a quoted literal, with the embedded quote doubled: O'B becomes
        // 'O''B'.
        Assert.Equal("[JournalEntries].[EntryNumber] in ('JE/1','O''B')", Assert.Single(list.WhereClauseItems));
        // Inlining the list leaves the parameter collection empty.
        Assert.Empty(list.QueryParameters);

        // "JE/1" is not a JSON array, yet constructing the builder does not throw; the
        // construction sits outside Assert.Throws.
        var bad = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumberList, FilterParameter1 = "JE/1" }
        }, null, null, 100);
        // The failure surfaces only when WhereClauseItems is read, so the filter text is parsed
        // lazily on first access.
        Assert.Throws<InvalidJournalFilterException>(() => bad.WhereClauseItems);
    }

    /// <summary>
    /// Checks the fixed cell layout of the by-number Excel export for one balanced two-line entry.
    /// </summary>
    [Fact]
    public void ByNumberReport_ExportHoldsTheEntrysHeader_LinesWithTheirNotes_AndTotals()
    {
        // One header dimension (Period) and one line dimension (Account) decide which selection
        // columns the sheet carries.
        var entry = new JournalEntryDto { HeaderDimensionNames = ["Period"], LineDimensionNames = ["Account"] };
        (entry.Descriptor.EntryNumber, entry.HeaderSelections["Period"]) = ("JE1", "Jan");
        // The only line with a comment, so its note is the one expected in the Notes column.
        entry.Lines.Add(new JournalEntryLineDto { LineSelections = new() { ["Account"] = "Cash" }, DebitAmount = 40, Comment = "accrual" });
        // Credit of 40 balances the debit above.
        entry.Lines.Add(new JournalEntryLineDto { LineSelections = new() { ["Account"] = "Sales" }, CreditAmount = 40 });

        // The export produces a single worksheet; its result is loaded into an Aspose Workbook to
        // read cells by address.
        var cells = Assert.Single(new Workbook(new JournalExportService().JournalExportToFile([entry], new JournalExportOptions { Format = JournalExportFormat.Excel })).Worksheets).Cells;
        // B9 holds the header selection, G11 the Notes heading, and row 12 the first line's
        // account and its comment.
        Assert.Equal(("Jan", "Notes", "Cash", "accrual"), (cells["B9"].StringValue, cells["G11"].StringValue, cells["B12"].StringValue, cells["G12"].StringValue));
        // Row 14 holds the totals after the two line rows: 40 in the debit column D, 40 in the
        // credit column E, and 0 in column F.
        Assert.Equal((40d, 40d, 0d), (Convert.ToDouble(cells["D14"].Value), Convert.ToDouble(cells["E14"].Value), Convert.ToDouble(cells["F14"].Value)));
    }

    /// <summary>
    /// Two invalid entries, one with a null descriptor, must be wiped, and that null descriptor
    /// must not stop the cube lookup for the valid entry.
    /// </summary>
    [Fact]
    public void PreparedEntries_WipeEveryInvalidEntry_AndFetchCubeValues_WhenOneCameWithoutADescriptor()
    {
        // The description check marks the entry without a descriptor invalid.
        var noDescriptor = new JournalEntryDto { Descriptor = null, IsInvalid = true, HeaderSelections = { ["Period"] = "Jan" } };
        // Invalid with a descriptor that has a description, so the wipe can be seen nulling it.
        var invalid = new JournalEntryDto { IsInvalid = true, HeaderSelections = { ["Period"] = "Jan" } };
        invalid.Descriptor.Description = "Accrual";
        // The only entry not marked invalid, and the only one with lines.
        var valid = new JournalEntryDto { HeaderSelections = { ["Period"] = "Jan" }, Lines = [new JournalEntryLineDto { LineSelections = new() { ["Account"] = "Cash" } }] };
        // Substituted OLAP connection; no TM1 server is involved in this test.
        var server = Substitute.For<IOLAPServerConnection>();
        // ReturnsForAnyArgs makes every cube query return this one cell; it is matched to the
        // valid line by its reference id, built from the header selection Period Jan and the line
        // selection Account Cash.
        server.GetOLAPCubeValues(default, default, default, default).ReturnsForAnyArgs(
            [new SoltaRoCubeCellValueDto { OriginalReferenceId = "[Period].[Jan]|[Account].[Cash]", ValueType = CubeValueType.Numeric, NumericValue = 500 }]);
        // NullLogger discards the result's log output.
        var prepared = new SoltaRoPrepareEntriesResult(NullLogger.Instance);
        prepared.FromEntries([noDescriptor, invalid, valid]);

        // Wiping runs before population, so the fetch works on entries already stripped.
        prepared.WipeSensitiveDataFromInvalidEntries();
        // The CubeModel here names only the cube "GL" and configures no dimensions.
        prepared.PopulateLatestPreAndPostAdjAmountsAndAttributeValues(new CubeModel(new SaveCubeModel { Name = "GL" }), server);

        // Header selections are cleared both for the entry without a descriptor and for the one
        // with it.
        Assert.Empty(noDescriptor.HeaderSelections);
        Assert.Empty(invalid.HeaderSelections);
        Assert.Null(invalid.Descriptor.Description);
        // The valid line receives the cell's 500 as its pre-adjustment amount.
        Assert.Equal(500, valid.Lines[0].PreAdjAmount);
    }
}

/// <summary>
/// The journals service as the web app calls it, against the TM1 stand-in holding a journal cube
/// (GL: Period by session, Company, Partner, Account and Unit by line), and the journals database
/// through the app's SQL Server wrapper on the SQL Server stand-in.
/// </summary>
public class JournalServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Cube GL at Period Jan holds 500 in C1's Cash, C1's ICRec against partner C2 at 100, and C2's
    /// ICPay against partner C1 at 90. Group consolidates C1, C2 and Elim and names Elim through
    /// ElimCompany. ICRec is the IC account, linked to ICPay as corresponding and Diff as
    /// out-of-balance. Jan's JECode 2601 becomes the prefix of new entry numbers, and each
    /// dimension's JE subset lists its usable members.
    /// </summary>
    private const string Model = """
    {
      "users": [ { "name": "admin", "password": "apple", "groups": [ "ADMIN" ] }, { "name": "bob", "password": "pear" } ],
      "dimensions": [
        { "name": "Period", "elements": [ { "name": "Jan" }, { "name": "Feb" } ],
          "attributes": [ { "name": "JECode" } ], "attributeValues": { "Jan": { "JECode": "2601" } }, "subsets": [ { "name": "JE", "elements": [ "Jan", "Feb" ] } ] },
        { "name": "Company", "elements": [ { "name": "Group", "type": "Consolidated" }, { "name": "C1" }, { "name": "C2" }, { "name": "Elim" } ],
          "edges": [ { "parent": "Group", "child": "C1" }, { "parent": "Group", "child": "C2" }, { "parent": "Group", "child": "Elim" } ],
          "attributes": [ { "name": "ElimCompany" } ], "attributeValues": { "Group": { "ElimCompany": "Elim" } },
          "subsets": [ { "name": "JE", "elements": [ "C1", "C2", "Elim" ] } ] },
        { "name": "Partner", "elements": [ { "name": "C1" }, { "name": "C2" }, { "name": "None" } ], "subsets": [ { "name": "JE", "elements": [ "C1", "C2", "None" ] }, { "name": "IC", "elements": [ "C1" ] } ] },
        { "name": "Account", "elements": [ { "name": "Cash" }, { "name": "Sales" }, { "name": "ICRec" }, { "name": "ICPay" }, { "name": "Diff" } ],
          "attributes": [ { "name": "AccountType" }, { "name": "IsIC" }, { "name": "CheckAgree" }, { "name": "Corresponding" }, { "name": "OutOfBalance" } ],
          "attributeValues": { "Cash": { "AccountType": "1" }, "Sales": { "AccountType": "-1" }, "ICPay": { "AccountType": "-1" }, "Diff": { "AccountType": "1" },
                               "ICRec": { "AccountType": "1", "IsIC": "Y", "CheckAgree": "Y", "Corresponding": "ICPay", "OutOfBalance": "Diff" } },
          "subsets": [ { "name": "JE", "elements": [ "Cash", "Sales", "ICRec", "ICPay", "Diff" ] } ] },
        { "name": "Unit", "elements": [ { "name": "U1" } ], "subsets": [ { "name": "JE", "elements": [ "U1" ] } ] }
      ],
      "cubes": [ { "name": "GL", "dimensions": [ "Period", "Company", "Partner", "Account", "Unit" ] } ],
      "cells": [
        { "cube": "GL", "tuple": [ "Jan", "C1", "None", "Cash", "U1" ], "value": 500 },
        { "cube": "GL", "tuple": [ "Jan", "C1", "C2", "ICRec", "U1" ], "value": 100 },
        { "cube": "GL", "tuple": [ "Jan", "C2", "C1", "ICPay", "U1" ], "value": 90 }
      ]
    }
    """;

    /// <summary>
    /// Serves Model over the port read from its Port property; the ChangedConnection test starts a
    /// second one.
    /// </summary>
    private Tm1StandIn _standIn;
    private SqlServerStandIn _sqlStandIn;
    private SqlServerService _sqlServer;
    /// <summary>
    /// The journals database wrapper the service is given; tests also read stored entries through
    /// it directly.
    /// </summary>
    private SqlServerMetadataWrapper _journals;
    /// <summary>
    /// Kept so a test can rewrite the model file before starting another server on it.
    /// </summary>
    private string _modelPath;
    private SoltaRoDataService _service;
    /// <summary>
    /// Kept so a test can change its Port after the service has used it.
    /// </summary>
    private TM1StoredImpersonatingConnection _connection;
    /// <summary>
    /// Kept to raise OnConnectionsChanged and to build a second service with the same repositories.
    /// </summary>
    private IDatasourceRepositoryService _datasources;
    private IDatabaseRepositoryService _database;
    private IAuthenticationRepositoryService _authentication;
    private IUserSession _userSession;
    /// <summary>
    /// The admin permission set; its MappedPAUserId decides which server user the app user admin
    /// acts as.
    /// </summary>
    private readonly PermissionSet _admin = new() { Id = "admin", Name = "admin", Enabled = true, MappedPAUserId = "admin" };
    /// <summary>
    /// Intercompany tolerance metadata of the cube; tests change its type, amount, PostToGroup and
    /// SuffixDefinition.
    /// </summary>
    private readonly CubeICElimsMetadata _tolerance = new() { Tolerance1 = 20 };
    /// <summary>
    /// Partner dimension's IC metadata; a test sets its Subset to narrow which partners are read.
    /// </summary>
    private readonly DimensionICElimsMetadata _partnerIcElims = new() { MustMatch = true };
    /// <summary>
    /// Company metadata; EliminationCompanyAttribute names the attribute that gives a rollup's
    /// elimination company.
    /// </summary>
    private readonly CompanyDimensionMetadata _company = new() { DimensionName = "Company", EliminationCompanyAttribute = "ElimCompany" };
    /// <summary>
    /// The session (header) selection used by every new entry and IC query: Period Jan.
    /// </summary>
    private readonly List<SessionElement> _session = [new SessionElement { DimensionName = "Period", HierarchyName = "Period", ElementName = "Jan" }];

    /// <summary>
    /// Builds everything once per test; the cube is stored through the service only after all
    /// repositories are wired.
    /// </summary>
    public async Task InitializeAsync()
    {
        // KnownTypesBinder is static, so it is initialised only if no earlier test in the process
        // did it.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        // A fresh temp folder per test, so the rewrite in the ChangedConnection test touches only
        // its own file.
        var modelPath = _modelPath = Path.Combine(TempFolder.Create(), "model.json");
        File.WriteAllText(modelPath, Model);
        _standIn = await Tm1StandIn.StartAsync(modelPath, 0);

        // FriendlyName takes the service's PAConnectionId constant, and Username and Password are
        // those of admin in Model.
        var connection = _connection = new TM1StoredImpersonatingConnection
        {
            Id = "pa", FriendlyName = SoltaRoDataService.PAConnectionId, System = "Planning", Enabled = true,
            Address = "127.0.0.1", Port = _standIn.Port, Username = "admin", Password = "apple"
        };
        var datasources = _datasources = Substitute.For<IDatasourceRepositoryService>();
        // Both the presence check and the list call are stubbed, so the service finds exactly this
        // one TM1 connection.
        datasources.HasConnections<TM1StoredImpersonatingConnection>().Returns(true);
        datasources.GetConnections<TM1StoredImpersonatingConnection>(true).Returns([connection]);
        // The journals database file lives in its own temp folder, created for this test only.
        _sqlStandIn = await SqlServerStandIn.StartAsync(Path.Combine(TempFolder.Create(), "journals.db"));
        datasources.HasConnections<SqlNativeStoredConnection>().Returns(true);
        // The SQL connection is named with SqlServerService.SqlConnectionId and points at the
        // database started above.
        datasources.GetConnections<SqlNativeStoredConnection>(true).Returns(
            [new SqlNativeStoredConnection { Id = "sql", FriendlyName = SqlServerService.SqlConnectionId, ConnectionString = _sqlStandIn.ConnectionString, Enabled = true }]);

        // Two entry suffixes: JE with four digits ("0000") and IC with two ("00"); the elimination
        // hierarchy Group matches Model's consolidated Company element.
        var cube = new SaveCubeModel { Id = "gl", Name = "GL", IsICElimsEnabled = true, JESuffixes = [new SaveJESuffixModel { Id = "je", Name = "JE", SuffixCounterFormat = "0000" }, new SaveJESuffixModel { Id = "ic", Name = "IC", SuffixCounterFormat = "00" }],
            ElimsHierarchies = [new SaveICElimsHierarchyModel { Id = "group", Name = "Group", DisplayName = "Group" }] };
        // Orders follow Model's cube dimension order: Period 0, Company 1, Partner 2, Account 3,
        // Unit 4.
        var order = 0;
        foreach (var (name, type) in new[] { ("Period", DimensionJournalEntryType.Session), ("Company", DimensionJournalEntryType.Line),
                     ("Partner", DimensionJournalEntryType.Line), ("Account", DimensionJournalEntryType.Line), ("Unit", DimensionJournalEntryType.Line) })
        {
            // CubeOrder reads order before DisplayOrder's order++ increments it, so both get the
            // same value.
            var dimension = new SaveDimensionModel { Id = name, Name = name, JEType = type, CubeOrder = order, DisplayOrder = order++ };
            // Partner receives the shared _partnerIcElims so a test can change it later; every
            // other dimension gets its own instance.
            dimension.Metadata.SetMetadata(name == "Partner" ? _partnerIcElims : new DimensionICElimsMetadata { MustMatch = true });
            cube.Dimensions.Add(dimension);
        }
        // Maps the account roles onto Model's attribute names, which is how ICRec is recognised as
        // an IC account with ICPay and Diff.
        cube.Metadata.SetMetadata(new AccountDimensionMetadata
        {
            DimensionName = "Account", AccountTypeAttribute = "AccountType", IsICAccountAttribute = "IsIC", CheckAgreeAttribute = "CheckAgree",
            CorrespondingAccountAttribute = "Corresponding", OutOfBalanceAccountAttribute = "OutOfBalance"
        });
        // Company's elimination attribute comes from _company, so renaming it removes every
        // elimination company.
        cube.Metadata.SetMetadata(_company);
        // Partner is the dimension holding the other company of an intercompany balance.
        cube.Metadata.SetMetadata(new OtherCompanyDimensionMetadata { DimensionName = "Partner" });
        // Tolerance1 of 20 covers the 10 by which Model's receivable and payable differ.
        cube.Metadata.SetMetadata(_tolerance);
        // Grants every journal action, so refusals in tests come from the entry's state, not
        // missing rights.
        var allRoles = new UserAppRoles { JECanSave = true, JECanApprove = true, JECanPost = true, JECanUnpost = true, JECanDelete = true };
        cube.Metadata.SetMetadata(new UserRolesMetadata { AppRoles = { ["admin"] = allRoles } });
        var database = _database = Substitute.For<IDatabaseRepositoryService>();
        // The lambda builds a new list per call, each holding the same cube object.
        database.GetCubes().Returns(_ => [cube]);
        // Default app settings; no limit on listed entries is set here.
        database.GetAppSettings().Returns(new SaveAppSettingsModel());
        _sqlServer = new SqlServerService(datasources);
        // The wrapper reads cube configuration from the database repository and runs its SQL
        // through _sqlServer.
        _journals = new SqlServerMetadataWrapper(database, _sqlServer);

        var authentication = _authentication = Substitute.For<IAuthenticationRepositoryService>();
        // admin is the only permission set, mapped to the server user admin until a test changes
        // it.
        authentication.GetPermissionSets().Returns([_admin]);
        var userSession = _userSession = Substitute.For<IUserSession>();
        // Every service call runs as the app user admin.
        userSession.UserName.Returns("admin");

        // The same datasources feed the service and _sqlServer, so both see the same connections
        // and change events.
        _service = new SoltaRoDataService(datasources, database, authentication, NullHarLoggingFactory.Instance,
            _sqlServer, _journals,
            new TM1ServerService(NullHarLoggingFactory.Instance, NullLogger<IOLAPServerService>.Instance), userSession);
        // Stored as App Settings stores it, the cube gets its rows in the journals database.
        await _service.PutSoltaRoCube(new CubeModel(cube));
    }

    /// <summary>
    /// Disposes the service and the SQL service before stopping the servers they were connected to.
    /// </summary>
    public async Task DisposeAsync()
    {
        _service.Dispose();
        _sqlServer.Dispose();
        await _sqlStandIn.DisposeAsync();
        await _standIn.DisposeAsync();
    }

    /// <summary>The entries of the journals database that are not deleted (a deleted entry is kept with its status).</summary>
    private List<JournalEntryDto> StoredEntries() => _journals.GetEntries("GL", [], null).Where(e => e.Descriptor.Status != JournalEntryStatus.Deleted).ToList();

    /// <summary>
    /// Saves a balanced new entry at C1, partner None, unit U1: Cash debited and Sales credited by
    /// the same amount.
    /// </summary>
    private async Task<JournalEntryDto> SaveNewEntry(string description, double amount)
    {
        // GetNewEntry supplies the entry number and session selection; the description and lines
        // are then set by hand.
        var entry = await _service.GetNewEntry("GL", _session);
        entry.Descriptor.Description = description;
        entry.Lines =
        [
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Cash", ["Unit"] = "U1" }, DebitAmount = amount },
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Sales", ["Unit"] = "U1" }, CreditAmount = amount }
        ];
        // Returns the stored entry, whose descriptor carries the status and number the service
        // assigned.
        return await _service.SaveEntry("GL", entry);
    }

    /// <summary>
    /// Runs one action on one entry for Period Jan and fails the test with the service's error
    /// message if it is refused.
    /// </summary>
    private async Task Update(string entryNumber, JournalEntryAction action)
    {
        // One action in the request, so exactly one result is expected back.
        var result = Assert.Single(await _service.UpdateEntries("GL", new JournalEntriesUpdateRequestDto
        {
            SessionElements = new() { ["Period"] = "Jan" },
            EntryActions = new() { [entryNumber] = action }
        }));
        Assert.True(result.UpdateResult, result.UpdateErrorMessage);
    }

    /// <summary>
    /// Reads C1's Cash cell, which holds 500 in Model before any posting.
    /// </summary>
    private Task<double> Cash() => Cell("C1", "None", "Cash");

    private async Task<double> Cell(string company, string partner, string account)
    {
        // Addresses a single cell on all five dimensions of GL; the reference id only pairs the
        // answer with the query.
        var cell = new SoltaRoCubeCellQueryDto { MemberNames = new() { ["Period"] = "Jan", ["Company"] = company, ["Partner"] = partner, ["Account"] = account, ["Unit"] = "U1" }, ReferenceId = "cash" };
        // Returns the cell's numeric value as read through the service.
        return Assert.Single(await _service.GetCubeValues("GL", [cell])).NumericValue;
    }

    [Fact]
    public async Task SavedEntry_IsListed_AndPostingWritesItsLinesToTheCube_UnpostTakesThemBack()
    {
        // Saving alone leaves the cube at 500; only posting writes.
        var saved = await SaveNewEntry("Accrual", 40);
        Assert.Equal(JournalEntryStatus.Saved, saved.Descriptor.Status);
        // The prefix is Jan's JECode from Model, followed by a four-digit suffix from the JE
        // format.
        Assert.Matches("^2601/[0-9]{4}$", saved.Descriptor.EntryNumber);

        // No filters; only the one saved entry exists, sorted by date.
        var listed = await _service.GetJournalDescriptors("GL", [], new JournalEntrySortOption { SortType = JournalEntrySortType.EntryDateSort });
        Assert.Equal(saved.Descriptor.EntryNumber, Assert.Single(listed).EntryNumber);
        var read = await _service.GetEntry("GL", saved.Descriptor.EntryNumber);
        // The first line is Cash at C1, so its pre-adjustment amount is the cube's current 500.
        Assert.Equal(500, read.Lines[0].PreAdjAmount);

        // Posting adds the 40 debit to the Cash cell.
        await Update(saved.Descriptor.EntryNumber, JournalEntryAction.Post);
        // 500 + 40 = 540.
        Assert.Equal(540, await Cash());
        Assert.Equal(JournalEntryStatus.Posted, (await _service.GetEntry("GL", saved.Descriptor.EntryNumber)).Descriptor.Status);

        await Update(saved.Descriptor.EntryNumber, JournalEntryAction.Unpost);
        // Unposting takes the 40 back out: 540 - 40 = 500.
        Assert.Equal(500, await Cash());
    }

    [Fact]
    public async Task DeletedEntry_LeavesTheList_AndAnEntryWithoutDescriptionOrAnUnknownMemberIsRefused()
    {
        // Saved but never posted, so deleting it must not touch the cube.
        var saved = await SaveNewEntry("To delete", 10);
        await Update(saved.Descriptor.EntryNumber, JournalEntryAction.Delete);
        // StoredEntries excludes the row kept with Deleted status, so nothing remains.
        Assert.Empty(StoredEntries());
        Assert.Equal(500, await Cash());

        // An empty description is refused by the save.
        await Assert.ThrowsAnyAsync<Exception>(() => SaveNewEntry("", 10));

        // Member check against the app's configuration rather than the cube alone.
        var members = await _service.ValidateCubeDimensionMembers("GL", new SoltaRoValidateMembersQueryDto
        {
            MembersToValidate = [new() { DimensionName = "Company", MemberName = "c1", ReferenceId = "a" }, new() { DimensionName = "Company", MemberName = "Nowhere", ReferenceId = "b" }],
            ValidateAgainstSoltaRoConfig = true
        });
        // Lower-case "c1" is accepted and returned as C1, while the unknown name comes back
        // invalid with its name unchanged.
        Assert.Equal(new[] { (true, "C1"), (false, "Nowhere") }, members.Select(m => (m.IsValid, m.ValidatedMember.Name)));
    }

    [Fact]
    public async Task SavedEntry_IsRefused_WhenTheLookupOfTheStoredEntryFails()
    {
        // The journals database times out on the lookup of the stored entry: the save does not go
        // on as for a new entry, past the check that keeps posted entries from being overwritten.
        var journals = Substitute.For<IRelationalMetadataWrapper>();
        // Every call to GetEntryDescriptors throws, whatever its arguments.
        journals.GetEntryDescriptors(default, default, default, default, default).ReturnsForAnyArgs(_ => throw new TimeoutException("Journals database timed out."));
        // A second service like the one built in setup, differing only in the substituted journals
        // wrapper; it is disposed at the end of the test.
        using var service = new SoltaRoDataService(_datasources, _database, _authentication, NullHarLoggingFactory.Instance, _sqlServer, journals,
            new TM1ServerService(NullHarLoggingFactory.Instance, NullLogger<IOLAPServerService>.Instance), _userSession);
        // GetNewEntry runs before the save, and the timeout must come from the save.
        var entry = await service.GetNewEntry("GL", _session);
        entry.Descriptor.Description = "Accrual";
        entry.Lines =
        [
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Cash", ["Unit"] = "U1" }, DebitAmount = 40 },
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Sales", ["Unit"] = "U1" }, CreditAmount = 40 }
        ];

        // The lookup's TimeoutException reaches the caller unchanged.
        await Assert.ThrowsAsync<TimeoutException>(() => service.SaveEntry("GL", entry));
        // No write reached the journals database after the lookup failed.
        journals.DidNotReceiveWithAnyArgs().PutEntry(default, default, default);
    }

    [Fact]
    public async Task NewEntryNumbers_SpanTheirSuffixFormat()
    {
        // A "0000" suffix holds 10,000 numbers; drawn from 0-40 only, new entries of a period soon
        // took the number of a stored entry, whose save then overwrote it.
        var suffixes = new List<int>();
        // Twenty numbers are drawn without saving anything; the suffix is the text after '/'.
        for (var i = 0; i < 20; i++)
            suffixes.Add(int.Parse((await _service.GetNewEntry("GL", _session)).Descriptor.EntryNumber.Split('/')[1]));
        // At least one of the twenty must be above 40, so the draws reach beyond a range of 0 to
        // 40.
        Assert.Contains(suffixes, suffix => suffix > 40);
    }

    [Fact]
    public async Task IntercoBalances_PairBothSides_AndTheirEliminationEntryBalancesAtTheEliminationCompany()
    {
        // Model has one intercompany pair for Group at Jan: C1's receivable from C2 and C2's
        // payable to C1.
        var balance = Assert.Single(await _service.GetIntercompanyTransactions("GL", "Group", _session));
        // Elim is the elimination company read from Group's ElimCompany attribute.
        Assert.Equal(("C1", "C2", "Elim"), (balance.Company.Name, balance.PartnerCompany.Name, balance.EliminationCompany.Name));
        // ICPay is a credit account: its credit balance of 90 stands as 90, as posting keeps it.
        Assert.Equal((100, 90), (balance.Amount, balance.CorrespondingAmount));
        // The payable falls 10 short of the receivable: 90 - 100 = -10.
        Assert.Equal(-10, balance.OffsetAmount);
        // 10 is within Tolerance1 of 20, and CheckAgree comes from ICRec's attribute.
        Assert.True(balance.IsValid && balance.IsWithinTolerance && balance.CheckAgree);

        // Set before generation so the created entry lands in the Elims group.
        _tolerance.PostToGroup = "Elims";
        var created = Assert.Single(await _service.GenerateIntercompanyJournalsBatch("GL", "Group", _session));
        // CreateErrorMessage is shown if the creation failed.
        Assert.True(created.CreateResult, created.CreateErrorMessage);
        Assert.Equal("Elims", created.CreatedEntryDescriptor.Group);
        var lines = Assert.Single(StoredEntries()).Lines;
        // ICRec is credited its 100, ICPay debited its 90, and the difference of 10 is debited to
        // Diff, ICRec's out-of-balance account: 90 + 10 = 100.
        Assert.Equal(new[] { ("ICRec", 0d, 100d), ("ICPay", 90d, 0d), ("Diff", 10d, 0d) }, lines.Select(l => (l.LineSelections["Account"], l.DebitAmount, l.CreditAmount)));
        // Every elimination line is booked at Elim and the only Unit, U1.
        Assert.All(lines, l => Assert.Equal(("Elim", "U1"), (l.LineSelections["Company"], l.LineSelections["Unit"])));

        // Asked again for the period, the batch is generated anew: one set of entries stays.
        created = Assert.Single(await _service.GenerateIntercompanyJournalsBatch("GL", "Group", _session));
        Assert.True(created.CreateResult, created.CreateErrorMessage);
        // The regenerated entry is the one entry stored, so the earlier one did not stay beside
        // it.
        Assert.Equal(created.CreatedEntryDescriptor.EntryNumber, Assert.Single(StoredEntries()).Descriptor.EntryNumber);

        // Posted, the entry takes both balances out of the group.
        await Update(created.CreatedEntryDescriptor.EntryNumber, JournalEntryAction.Post);
        // With Elim's lines consolidated into Group, both IC cells come to 0.
        Assert.Equal((0d, 0d), (await Cell("Group", "C2", "ICRec"), await Cell("Group", "C1", "ICPay")));
    }

    [Fact]
    public async Task EliminationEntries_AreNumberedWithTheCubesIcSuffix()
    {
        // The cube's IC Entry Suffix Definition names a two-digit suffix; the JE one has four digits.
        _tolerance.SuffixDefinition = "IC";
        var created = Assert.Single(await _service.GenerateIntercompanyJournalsBatch("GL", "Group", _session));
        // Two digits after Jan's prefix, from the IC suffix format "00".
        Assert.Matches("^2601/[0-9]{2}$", created.CreatedEntryDescriptor.EntryNumber);
    }

    [Fact]
    public async Task PercentageTolerance_IsReadAsTheFractionTheEliminationsTabShows()
    {
        // 0.2 shows as 20.00 %; the balances of 100 and -90 differ by 10 %.
        (_tolerance.Type, _tolerance.Tolerance1) = (ICElimsToleranceType.Percentage, 0.2);
        Assert.True(Assert.Single(await _service.GetIntercompanyTransactions("GL", "Group", _session)).IsWithinTolerance);
    }

    [Fact]
    public async Task IcSubset_IsTheOneThePartnersAreReadFrom()
    {
        // C2 is no partner of the IC subset: C1's receivable from C2 is not read, C2's payable to C1 is.
        _partnerIcElims.Subset = "IC";
        var balance = Assert.Single(await _service.GetIntercompanyTransactions("GL", "Group", _session));
        // The pair is still found through C2's payable, so a single balance remains, with the
        // receivable side at 0.
        Assert.Equal((0d, 90d), (balance.Amount, balance.CorrespondingAmount));
    }

    [Fact]
    public async Task AgreeingBalances_ShowNoNegativeOffset()
    {
        // C2 books the missing 10 of its payable: the balances agree, the offset is 0.00 (not -0.00).
        var entry = await _service.GetNewEntry("GL", _session);
        entry.Descriptor.Description = "Payable";
        entry.Lines =
        [
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C2", ["Partner"] = "C1", ["Account"] = "ICPay", ["Unit"] = "U1" }, CreditAmount = 10 },
            new JournalEntryLineDto { LineSelections = new() { ["Company"] = "C2", ["Partner"] = "None", ["Account"] = "Cash", ["Unit"] = "U1" }, DebitAmount = 10 }
        ];
        // Saved and posted in one step for Period Jan.
        await Update((await _service.SaveEntry("GL", entry)).Descriptor.EntryNumber, JournalEntryAction.Post);
        // Formatting with N2 shows a negative zero as "-0.00", so the expected text proves the
        // offset is a plain 0.
        Assert.Equal("0.00", Assert.Single(await _service.GetIntercompanyTransactions("GL", "Group", _session)).OffsetAmount.ToString("N2"));
    }

    [Fact]
    public async Task IntercoExport_ListsABalanceWithNoEliminationCompany_AsInvalid()
    {
        // No rollup names an elimination company: the balance is an exception on screen, and in the export.
        _company.EliminationCompanyAttribute = "Elimination";
        var balances = await _service.GetIntercompanyTransactions("GL", "Group", _session);
        // The export is given the cube, the rollup, the session selection and the balances read
        // just above.
        var export = new JournalExportService().IntercompanyTransactionsExportToFile("GL", "Group", new() { ["Period"] = "Jan" }, balances, new JournalExportOptions { Format = JournalExportFormat.Excel });
        var cells = Assert.Single(new Workbook(export).Worksheets).Cells;
        // Row 8 is the balance's row: C1 in column C, ICRec in D, and an empty column I.
        Assert.Equal(("r", "C1", "ICRec", ""), (cells["A8"].StringValue, cells["C8"].StringValue, cells["D8"].StringValue, cells["I8"].StringValue));
    }

    [Fact]
    public async Task RefusedAction_NamesTheEntryByItsNumber()
    {
        // Posted first, so the following delete is refused.
        var number = (await SaveNewEntry("Posted", 5)).Descriptor.EntryNumber;
        await Update(number, JournalEntryAction.Post);
        // No session elements are given; the refusal still comes back as a result, not an
        // exception.
        var refused = Assert.Single(await _service.UpdateEntries("GL", new JournalEntriesUpdateRequestDto { EntryActions = { [number] = JournalEntryAction.Delete } }));
        // The message ends by naming the entry by its number.
        Assert.EndsWith($"of the entry '{number}'.", refused.UpdateErrorMessage);
    }

    [Fact]
    public async Task ChangedConnection_ReachesAUserWhoseJournalsRunAsHisMappedServerUser()
    {
        // The app user "admin" works on the server as "bob", through a connection kept under bob's name.
        _admin.MappedPAUserId = "bob";
        // The read works through the mapped user and still gives Model's 500.
        Assert.Equal(500, await Cash());

        // Pointed at another server, the journals read (and post to) that server.
        File.WriteAllText(_modelPath, Model.Replace("\"value\": 500", "\"value\": 700"));
        // A second server on the rewritten file, disposed when the test ends.
        await using var other = await Tm1StandIn.StartAsync(_modelPath, 0);
        // The same connection object the datasources substitute returns now points at the second
        // server.
        _connection.Port = other.Port;
        // NSubstitute raises the change event the service subscribed to through the datasources
        // repository.
        _datasources.OnConnectionsChanged += Raise.Event<Action>();
        // 700 shows the service now reads from the second server after the event.
        Assert.Equal(700, await Cash());
    }
}
/// <summary>
/// The journals database as the app reaches it: SqlServerMetadataWrapper's own statements, through
/// SqlServerService's stored connection, against the SQL Server stand-in with the shipped schema.
/// </summary>
public class JournalDatabaseTests : IAsyncLifetime
{
    private SqlServerStandIn _server;
    private SqlServerService _sqlServer;
    private SqlServerMetadataWrapper _journals;

    /// <summary>
    /// No cube is stored here; each test stores the cube it needs.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        // A fresh database file per test; unlike in JournalServiceTests, a 0 is passed as second
        // argument.
        _server = await SqlServerStandIn.StartAsync(Path.Combine(TempFolder.Create(), "journals.db"), 0);
        var datasources = Substitute.For<IDatasourceRepositoryService>();
        datasources.HasConnections<SqlNativeStoredConnection>().Returns(true);
        // The wrapper finds its database only through this one named connection.
        datasources.GetConnections<SqlNativeStoredConnection>(true).Returns([new SqlNativeStoredConnection
        {
            Id = "sql", FriendlyName = SqlServerService.SqlConnectionId, ConnectionString = _server.ConnectionString, Enabled = true
        }]);
        var database = Substitute.For<IDatabaseRepositoryService>();
        // Caps listing at 50 entries, more than any test stores.
        database.GetAppSettings().Returns(new SaveAppSettingsModel { MaxJournalEntriesToDisplay = 50 });
        _sqlServer = new SqlServerService(datasources);
        _journals = new SqlServerMetadataWrapper(database, _sqlServer);
    }

    public async Task DisposeAsync()
    {
        _sqlServer.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Builds a balanced two-line entry in group Accruals: the first line debits the given account
    /// with the amount, its post-adjustment amount and a comment; the second credits Sales. The
    /// group must be registered for the cube before the entry is saved.
    /// </summary>
    private static JournalEntryDto Entry(string number, string description, double amount, string account = "Cash") => new()
    {
        Descriptor = { EntryNumber = number, Description = description, Status = JournalEntryStatus.Saved, Group = "Accruals" },
        HeaderSelections = { ["Period"] = "Jan" },
        Lines =
        [
            new JournalEntryLineDto { LineSelections = new() { ["Account"] = account, ["Company"] = "C1" }, DebitAmount = amount, PostAdjAmount = amount, Comment = "accrual" },
            new JournalEntryLineDto { LineSelections = new() { ["Account"] = "Sales", ["Company"] = "C1" }, CreditAmount = amount }
        ]
    };

    [Fact]
    public void Entry_IsCreatedListedReadUpdatedAndDeleted_InTheJournalsDatabase()
    {
        // Three dimensions in the order Period, Account, Company.
        var cube = new CubeModel(new SaveCubeModel { Id = "gl", Name = "GL", Dimensions = [new SaveDimensionModel { Id = "p", Name = "Period" },
            new SaveDimensionModel { Id = "a", Name = "Account" }, new SaveDimensionModel { Id = "c", Name = "Company" }] });
        _journals.PutSoltaRoCube(cube);
        // Storing the same cube twice must leave one configuration, not duplicated dimensions.
        _journals.PutSoltaRoCube(cube);
        // The configuration keeps the dimensions' order.
        Assert.Equal(["Period", "Account", "Company"], _journals.GetSoltaRoCubeConfiguration("GL", null).Dimensions.Select(d => d.Name));
        _journals.UpdateOrAddEntryGroup("GL", "Accruals");
        // The group added above is the cube's only group.
        Assert.Equal("Accruals", Assert.Single(_journals.GetSoltaRoCubeGroupNames("GL")));
        _journals.AddSoltaRoUser(new SoltaRoUserDto { SoltaRoUserName = "admin", DisplayName = "Administrator", OLAPUserName = "admin", RelationalUserName = "admin", IsActive = true });
        // The stored user is read back as active.
        Assert.True(_journals.GetSoltaRoUser("admin").IsActive);

        _journals.PutEntry("GL", Entry("JE/1", "Accrual", 40), "admin");
        // JE/2 debits Rent instead of Cash.
        _journals.PutEntry("GL", Entry("JE/2", "Rent", 70, "Rent"), "admin");
        // XY/3 does not begin with JE, so the number filter below leaves it out.
        _journals.PutEntry("GL", Entry("XY/3", "Other", 5), "admin");
        Assert.True(_journals.EntryExists("GL", "JE/1"));

        // Filters on the number, a dimension member, the description and the date; newest first.
        var byNumber = _journals.GetEntryDescriptors("GL", [new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.BeginsWith, FilterParameter1 = "JE" }],
            new JournalEntrySortOption { SortType = JournalEntrySortType.EntryNumberSort, SortAscending = false }, null);
        // Both JE entries, highest number first.
        Assert.Equal(["JE/2", "JE/1"], byNumber.Select(d => d.EntryNumber));
        // LastAuthor shows the user's display name rather than the name passed to PutEntry.
        Assert.Equal(("Administrator", "Accruals", JournalEntryStatus.Saved), (byNumber[0].LastAuthor, byNumber[0].Group, byNumber[0].Status));
        // Filters are combined: Account equal to Rent matches JE/2 only, "en" is in Rent, and the
        // timestamps span an hour each side of now in sortable format.
        var byMember = _journals.GetEntryDescriptors("GL", [new() { FilterType = JournalEntryFilterType.DimensionMember, FilterDimension = "Account", FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = "Rent" },
            new() { FilterType = JournalEntryFilterType.EntryDescription, FilterOption = JournalEntryFilterOption.Contains, FilterParameter1 = "en" },
            new() { FilterType = JournalEntryFilterType.LastUpdated, FilterOption = JournalEntryFilterOption.Between, FilterParameter1 = DateTime.Now.AddHours(-1).ToString("s"), FilterParameter2 = DateTime.Now.AddHours(1).ToString("s") }], null, null);
        Assert.Equal("JE/2", Assert.Single(byMember).EntryNumber);
        // Distinct Account members of all stored lines; the list is ordered because its order is
        // not part of the contract.
        Assert.Equal(["Cash", "Rent", "Sales"], _journals.GetSoltaRoCubeDimensionFilterItems("GL", "Account").Order());

        // A full entry with header and lines, requested by number list.
        var read = Assert.Single(_journals.GetEntries("GL", [new() { FilterType = JournalEntryFilterType.EntryNumberList, FilterParameter1 = "[\"JE/1\"]" }], null));
        // The first line keeps its debit, post-adjustment amount, comment and account.
        Assert.Equal(("Jan", 40d, 40d, "accrual", "Cash"), (read.HeaderSelections["Period"], read.Lines[0].DebitAmount, read.Lines[0].PostAdjAmount, read.Lines[0].Comment, read.Lines[0].LineSelections["Account"]));
        Assert.Equal((40d, "Sales"), (read.Lines[1].CreditAmount, read.Lines[1].LineSelections["Account"]));

        // Saved again, the entry takes its new status, lines and group; the old rows are replaced.
        var update = Entry("JE/1", "Accrual (approved)", 45);
        (update.Descriptor.Status, update.Descriptor.Group) = (JournalEntryStatus.Approved, null);
        // One line left, so the read must show the second line gone.
        update.Lines.RemoveAt(1);
        _journals.PutEntry("GL", update, "admin");
        read = Assert.Single(_journals.GetEntries("GL", [new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = "JE/1" }], null));
        // Status, description, cleared group and the single 45 debit line are all read back.
        Assert.Equal((JournalEntryStatus.Approved, "Accrual (approved)", null, 45d), (read.Descriptor.Status, read.Descriptor.Description, read.Descriptor.Group, Assert.Single(read.Lines).DebitAmount));

        _journals.DeleteEntry("GL", "JE/1", "admin");
        // After DeleteEntry, EntryExists reports false for JE/1.
        Assert.False(_journals.EntryExists("GL", "JE/1"));
        // JE/9 was never stored, so its delete throws.
        Assert.Throws<JournalDeleteFailedException>(() => _journals.DeleteEntry("GL", "JE/9", "admin"));
    }

    /// <summary>
    /// Stores GL with Period, Account and Company, registers the given groups in order, then adds
    /// the active user admin.
    /// </summary>
    private void SetUpGl(params string[] groups)
    {
        _journals.PutSoltaRoCube(new CubeModel(new SaveCubeModel { Id = "gl", Name = "GL", Dimensions = [new SaveDimensionModel { Id = "p", Name = "Period" },
            new SaveDimensionModel { Id = "a", Name = "Account" }, new SaveDimensionModel { Id = "c", Name = "Company" }] }));
        foreach (var group in groups) _journals.UpdateOrAddEntryGroup("GL", group);
        _journals.AddSoltaRoUser(new SoltaRoUserDto { SoltaRoUserName = "admin", DisplayName = "Administrator", OLAPUserName = "admin", RelationalUserName = "admin", IsActive = true });
    }

    [Fact]
    public void TwoMemberFilters_ListOnlyEntriesMatchingBoth()
    {
        // Accruals is registered, so Entry's group is valid.
        SetUpGl("Accruals");
        // JE/1 has the accounts Cash and Sales, both containing "a", but no company C9.
        _journals.PutEntry("GL", Entry("JE/1", "Accrual", 40), "admin");

        // Two member filters on different dimensions.
        var listed = _journals.GetEntryDescriptors("GL", [
            new() { FilterType = JournalEntryFilterType.DimensionMember, FilterDimension = "Account", FilterOption = JournalEntryFilterOption.Contains, FilterParameter1 = "a" },
            new() { FilterType = JournalEntryFilterType.DimensionMember, FilterDimension = "Company", FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = "C9" }], null, null);

        // The Account filter matches JE/1 but the Company one does not, so the entry is left out.
        Assert.Empty(listed);
    }

    [Fact]
    public void SavedEntry_KeepsItsGroup_InACubeWithTwoGroups()
    {
        // Other is registered first, so reading back Accruals shows the group is found by name.
        SetUpGl("Other", "Accruals");
        _journals.PutEntry("GL", Entry("JE/1", "Accrual", 40), "admin");
        // Saved a second time under the same number, replacing the first save.
        _journals.PutEntry("GL", Entry("JE/1", "Accrual", 45), "admin");

        var read = Assert.Single(_journals.GetEntries("GL", [new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = "JE/1" }], null));
        // The second save keeps Accruals, not the first group registered.
        Assert.Equal("Accruals", read.Descriptor.Group);
    }

    [Fact]
    public void UserWithoutMappedNames_IsStillListedAndRead()
    {
        // No groups; only the user admin added by SetUpGl.
        SetUpGl();
        // Updates the existing user without OLAP or relational names.
        _journals.UpdateSoltaRoUser(new SoltaRoUserDto { SoltaRoUserName = "admin", DisplayName = "Administrator", IsActive = true });

        // Still listed, with a null OLAP user name.
        Assert.Null(Assert.Single(_journals.GetAllSoltaRoUsers()).OLAPUserName);
        // Still read by name, with a null relational user name.
        Assert.Null(_journals.GetSoltaRoUser("admin").RelationalUserName);
    }
}
