/*
 * Drives the journals, eliminations and journal reports views with bUnit against the real
 * SoltaRoDataService. That service talks through TM1ServerService to a Tm1StandIn server loaded
 * from Model. InitializeAsync runs before each test: it writes the model to a temporary file,
 * starts the server, builds the GL and Plan cube settings and registers the services. The journals
 * database is a fake storing each entry as JSON in _entries by number and recording the last
 * filter list in _lastFilters, while notices shown to the user land in _notices. Tests assert on
 * these fields, on cube values read back, and on exported bytes. DisposeAsync stops the context
 * and then the server.
 */
using System.Reflection;
using AngleSharp.Dom;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using ElneNia.SoltaRo.WebApp.UI.Eliminations;
using ElneNia.SoltaRo.WebApp.UI.Journals;
using ElneNia.SoltaRo.WebApp.UI.Pages;
using ElneNia.SoltaRo.WebApp.UI.Reports;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TM1Server;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The journals, eliminations and journal reports tabs with the app's journals service against the
/// TM1 stand-in (GL: Period by session; Company, Partner and Account by line). The journals
/// database is SQL Server, which can't be had here: entries are kept in memory behind it.
/// </summary>
public class JournalEditTests : IAsyncLifetime
{
    /// <summary>
    /// Two periods, a Group company over C1, C2 and Elim, a partner dimension with None, and five
    /// accounts whose attributes drive journals and eliminations. Jan's JECode 2601 starts the
    /// entry numbers the tests expect, as "2601/" plus four digits. Jan C1 Cash starts at 500, so
    /// posting a 40 debit gives 540. C1's receivable from C2 is 100 and C2's payable to C1 is 90, a
    /// difference of 10. Group's ElimCompany is Elim, where elimination lines are booked.
    /// </summary>
    private const string Model = """
    {
      "users": [ { "name": "admin", "password": "apple", "groups": [ "ADMIN" ] } ],
      "dimensions": [
        { "name": "Period", "elements": [ { "name": "Jan" }, { "name": "Feb" } ],
          "attributes": [ { "name": "JECode" } ], "attributeValues": { "Jan": { "JECode": "2601" } }, "subsets": [ { "name": "JE", "elements": [ "Jan", "Feb" ] } ] },
        { "name": "Company", "elements": [ { "name": "Group", "type": "Consolidated" }, { "name": "C1" }, { "name": "C2" }, { "name": "Elim" } ],
          "edges": [ { "parent": "Group", "child": "C1" }, { "parent": "Group", "child": "C2" }, { "parent": "Group", "child": "Elim" } ],
          "attributes": [ { "name": "ElimCompany" } ], "attributeValues": { "Group": { "ElimCompany": "Elim" } },
          "subsets": [ { "name": "JE", "elements": [ "C1", "C2", "Elim" ] } ] },
        { "name": "Partner", "elements": [ { "name": "C1" }, { "name": "C2" }, { "name": "None" } ], "subsets": [ { "name": "JE", "elements": [ "C1", "C2", "None" ] } ] },
        { "name": "Account", "elements": [ { "name": "Cash" }, { "name": "Sales" }, { "name": "ICRec" }, { "name": "ICPay" }, { "name": "Diff" } ],
          "attributes": [ { "name": "AccountType" }, { "name": "IsIC" }, { "name": "CheckAgree" }, { "name": "Corresponding" }, { "name": "OutOfBalance" } ],
          "attributeValues": { "Cash": { "AccountType": "1" }, "Sales": { "AccountType": "-1" }, "ICPay": { "AccountType": "-1" }, "Diff": { "AccountType": "1" },
                               "ICRec": { "AccountType": "1", "IsIC": "Y", "CheckAgree": "Y", "Corresponding": "ICPay", "OutOfBalance": "Diff" } },
          "subsets": [ { "name": "JE", "elements": [ "Cash", "Sales", "ICRec", "ICPay", "Diff" ] } ] },
        { "name": "Version", "elements": [ { "name": "Actual" } ], "subsets": [ { "name": "JE", "elements": [ "Actual" ] } ] }
      ],
      "cubes": [ { "name": "GL", "dimensions": [ "Period", "Company", "Partner", "Account" ] }, { "name": "Plan", "dimensions": [ "Version", "Account" ] } ],
      "cells": [
        { "cube": "GL", "tuple": [ "Jan", "C1", "None", "Cash" ], "value": 500 },
        { "cube": "GL", "tuple": [ "Jan", "C1", "C2", "ICRec" ], "value": 100 },
        { "cube": "GL", "tuple": [ "Jan", "C2", "C1", "ICPay" ], "value": 90 }
      ]
    }
    """;

    private Tm1StandIn _standIn;
    private BunitContext _ctx;
    /// <summary>
    /// Entry number to serialized entry. Every read deserializes afresh, so changing a returned
    /// object never changes what is stored.
    /// </summary>
    private readonly Dictionary<string, string> _entries = new();
    private readonly List<string> _notices = new();
    /// <summary>
    /// Set on every call to the fake's Entries helper, including filter-item lookups, which pass an
    /// empty list.
    /// </summary>
    private List<JournalEntryFilterDto> _lastFilters = new();
    /// <summary>
    /// Kept so a test can change the Plan cube before rendering, since the cube list hands out
    /// these same objects.
    /// </summary>
    private SaveCubeModel _plan;

    public async Task InitializeAsync()
    {
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        var modelPath = Path.Combine(Directory.CreateTempSubdirectory("cw-je").FullName, "model.json");
        File.WriteAllText(modelPath, Model);
        // The server's chosen port is read back from _standIn.Port for the connection below.
        _standIn = await Tm1StandIn.StartAsync(modelPath, 0);

        // Named with the data service's PA connection id, which is how the service finds the
        // connection to use.
        var connection = new TM1StoredImpersonatingConnection
        {
            Id = "pa", FriendlyName = SoltaRoDataService.PAConnectionId, System = "Planning", Enabled = true,
            Address = "127.0.0.1", Port = _standIn.Port, Username = "admin", Password = "apple"
        };
        var cube = new SaveCubeModel
        {
            Id = "gl", Name = "GL", IsEnabled = true, IsICElimsEnabled = true, ElimsHierarchies = [new() { Id = "group", Name = "Group", IsEnabled = true }],
            JESuffixes = [new SaveJESuffixModel { Id = "je", Name = "JE", SuffixCounterFormat = "0000" }]
        };
        // Post-incremented into both orders: Period gets 0, Company 1, Partner 2 and Account 3,
        // matching the GL cube's dimension order in the model.
        var order = 0;
        foreach (var (name, type) in new[] { ("Period", DimensionJournalEntryType.Session), ("Company", DimensionJournalEntryType.Line),
                     ("Partner", DimensionJournalEntryType.Line), ("Account", DimensionJournalEntryType.Line) })
        {
            var dimension = new SaveDimensionModel { Id = name, Name = name, JEType = type, CubeOrder = order, DisplayOrder = order++ };
            dimension.Metadata.SetMetadata(new DimensionICElimsMetadata { MustMatch = true });
            // Only Partner can be filtered, which is why the reports view offers a Partner Filter.
            dimension.Metadata.SetMetadata(new DimensionJEMetadata { CanFilter = name == "Partner" });
            cube.Dimensions.Add(dimension);
        }
        // Maps each account role to the model's attribute of that name.
        cube.Metadata.SetMetadata(new AccountDimensionMetadata
        {
            DimensionName = "Account", AccountTypeAttribute = "AccountType", IsICAccountAttribute = "IsIC", CheckAgreeAttribute = "CheckAgree",
            CorrespondingAccountAttribute = "Corresponding", OutOfBalanceAccountAttribute = "OutOfBalance"
        });
        cube.Metadata.SetMetadata(new CompanyDimensionMetadata { DimensionName = "Company", EliminationCompanyAttribute = "ElimCompany" });
        cube.Metadata.SetMetadata(new OtherCompanyDimensionMetadata { DimensionName = "Partner" });
        // An absolute tolerance of 20 for intercompany differences.
        cube.Metadata.SetMetadata(new CubeICElimsMetadata { Tolerance1 = 20 });
        // Gives the admin user every journal right the tests use: save, approve and post own
        // entries, unpost and delete.
        cube.Metadata.SetMetadata(new UserRolesMetadata { AppRoles = { ["admin"] = new UserAppRoles
        {
            JECanSave = true, JECanApproveOwn = true, JECanPostOwn = true, JECanUnpostOwn = true, JECanDelete = true
        } } });
        // A second journal cube, with a session dimension of its own.
        var plan = _plan = new SaveCubeModel { Id = "plan", Name = "Plan", IsEnabled = true, JESuffixes = cube.JESuffixes };
        // Plan's session dimension is Version, so choosing Plan offers "Actual" where GL offers
        // periods. Its Account is a line dimension at cube position 1.
        plan.Dimensions.Add(new SaveDimensionModel { Id = "Version", Name = "Version", JEType = DimensionJournalEntryType.Session });
        plan.Dimensions.Add(new SaveDimensionModel { Id = "PlanAccount", Name = "Account", JEType = DimensionJournalEntryType.Line, CubeOrder = 1 });
        plan.Metadata.SetMetadata(new AccountDimensionMetadata { DimensionName = "Account", AccountTypeAttribute = "AccountType" });

        _ctx = ViewTestSupport.CreateContext();
        var services = _ctx.Services;
        services.AddSingleton(Fake<IDatasourceRepositoryService>.Create(new()
        {
            ["HasConnections"] = _ => true,
            ["GetConnections"] = _ => new List<TM1StoredImpersonatingConnection> { connection }
        }));
        // Both cube objects are returned by reference, so tests that change them after
        // InitializeAsync change what the views load.
        services.AddSingleton(Fake<IDatabaseRepositoryService>.Create(new() { ["GetCubes"] = _ => new List<ISaveProjectModel> { cube, plan } }));
        services.AddSingleton(Fake<IAuthenticationRepositoryService>.Create(new()
        {
            ["GetPermissionSets"] = _ => new List<PermissionSet> { new() { Id = "admin", Name = "admin", Enabled = true, MappedPAUserId = "admin" } },
            ["GetAccounts"] = _ => new List<IApplicationUser> { new ApplicationUser { UserName = "admin", Enabled = true } }
        }));
        // Every call sees the user "admin", mapped above to the PA user admin and given the
        // journal roles.
        services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_UserName"] = _ => "admin" }));
        services.AddSingleton(Fake<IRelationalServerService>.Create());
        services.AddSingleton(JournalsDatabase());
        services.AddSingleton<ICWHarLoggingFactory>(NullHarLoggingFactory.Instance);
        // The real server service, so postings change cells in the Tm1StandIn server and reads
        // return them.
        services.AddSingleton<IOLAPServerService>(new TM1ServerService(NullHarLoggingFactory.Instance, NullLogger<IOLAPServerService>.Instance));
        services.AddScoped<SoltaRoDataService>();
        // Views resolving ISoltaRoDataService get the concrete scoped service wrapped in
        // SqlConnected.
        services.AddScoped(provider => SqlConnected.For(provider.GetRequiredService<SoltaRoDataService>()));
        services.AddScoped<IJournalExportService, JournalExportService>();
        services.AddSingleton(Fake<IConfigurationDatabaseService>.Create());
        services.AddScoped<IGlobalEditJEService, GlobalEditJEService>();
        services.AddScoped<IUserEditJEService, UserEditJEService>();
        Blazored.LocalStorage.ServiceCollectionExtensions.AddBlazoredLocalStorage(services);
        // Confirmations are answered Yes; errors and warnings are kept for the test to read.
        services.AddScoped(_ => Fake<IUserNotifyService>.Create(new()
        {
            ["ShowConfirm"] = _ => Task.FromResult(true),
            ["ShowPrompt"] = args => Task.FromResult((string)args[2]),
            ["ShowAlert"] = args => { _notices.Add((string)args[1]); return Task.CompletedTask; },
            ["ShowError"] = args => { _notices.Add(((Exception)args[0]).ToString()); return null; },
            ["ShowWarning"] = args => { _notices.Add((string)args[0]); return null; }
        }));
    }

    /// <summary>
    /// The context goes first so no view is still calling the server when it stops.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _ctx.DisposeAsync();
        await _standIn.DisposeAsync();
    }

    /// <summary>The journals database: entries by number, elimination batches numbered in turn.</summary>
    private IRelationalMetadataWrapper JournalsDatabase()
    {
        // Collects requested entry numbers from EntryNumberList filters, each a JSON array, and
        // from single EntryNumber filters. With none, every entry matches. For example, a list
        // filter of A and B plus a number filter of C returns entries A, B and C. Other filter
        // types are only recorded, never applied.
        List<JournalEntryDto> Entries(List<JournalEntryFilterDto> filters)
        {
            _lastFilters = filters;
            var numbers = filters.Where(f => f.FilterType == JournalEntryFilterType.EntryNumberList)
                .SelectMany(f => JsonConvert.DeserializeObject<List<string>>(f.FilterParameter1))
                .Concat(filters.Where(f => f.FilterType == JournalEntryFilterType.EntryNumber).Select(f => f.FilterParameter1)).ToList();
            return _entries.Where(e => numbers.Count == 0 || numbers.Contains(e.Key)).Select(e => JsonConvert.DeserializeObject<JournalEntryDto>(e.Value)).ToList();
        }
        // Each AddIntercompanyBatch returns the next number: 1, 2 and so on.
        var batch = 0;
        return Fake<IRelationalMetadataWrapper>.Create(new()
        {
            ["get_Connected"] = _ => true,
            ["get_MaxJournalEntryItemsToReturn"] = _ => 100,
            ["SoltaRoUserExists"] = _ => true,
            ["GetEntries"] = args => Entries((List<JournalEntryFilterDto>)args[1]),
            ["GetEntryDescriptors"] = args => Entries((List<JournalEntryFilterDto>)args[1]).Select(e => e.Descriptor).ToList(),
            ["GetSoltaRoCubeDimensionFilterItems"] = args => Entries([]).SelectMany(e => e.Lines).Select(l => l.LineSelections[(string)args[1]]).Distinct().ToList(),
            ["EntryExists"] = args => _entries.ContainsKey((string)args[1]),
            ["PutEntry"] = args => _entries[((JournalEntryDto)args[1]).Descriptor.EntryNumber] = JsonConvert.SerializeObject(args[1]),
            ["DeleteEntry"] = args => _entries.Remove((string)args[1]),
            ["AddIntercompanyBatch"] = _ => ++batch,
            ["GetIntercoBatchIDsFromSessionElements"] = _ => new List<int>()
        });
    }

    /// <summary>The journals service as the app registers it, its SQL Server connection taken as valid.</summary>
    public class SqlConnected : DispatchProxy
    {
        /// <summary>
        /// The wrapped service every call except IsSqlConnectionValid is forwarded to.
        /// </summary>
        private ISoltaRoDataService _service;

        /// <summary>
        /// DispatchProxy.Create builds an object implementing the interface whose calls all go to
        /// Invoke. The cast reaches the proxy instance to set its target.
        /// </summary>
        public static ISoltaRoDataService For(ISoltaRoDataService service)
        {
            var proxy = Create<ISoltaRoDataService, SqlConnected>();
            ((SqlConnected)(object)proxy)._service = service;
            return proxy;
        }

        /// <summary>
        /// IsSqlConnectionValid is matched by name and answers true without reaching the service.
        /// Every other call is forwarded by reflection.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == nameof(ISoltaRoDataService.IsSqlConnectionValid)) return true;
            try
            {
                return targetMethod.Invoke(_service, args);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps the service's exception in TargetInvocationException, so the
                // inner one is rethrown and callers see the service's own exception type.
                throw ex.InnerException!;
            }
        }
    }

    /// <summary>Company, partner and account of the line with the given index.</summary>
    private static void Pick(IRenderedComponent<JournalsSummaryView> cut, int line, params string[] members)
    {
        for (var i = 0; i < members.Length; i++)
            cut.FindAll("tr.journal-line select")[line * 3 + i].Change(members[i]);
    }

    /// <summary>The journals tab with cube GL and period Jan chosen, each step waiting for a settled element.</summary>
    private IRenderedComponent<JournalsSummaryView> RenderOnJanuary()
    {
        var cut = _ctx.Render<JournalsSummaryView>();
        // The cube list fills in the background, so selecting waits until the GL option exists.
        cut.WaitForAssertion(() => cut.Find("#journals_select_cube option[value=gl]"));
        cut.WaitForAssertion(() => cut.Find("#journals_select_cube").Change("gl"));
        // The period select appears only after a cube is chosen, so it is found and changed inside
        // the retry.
        cut.WaitForAssertion(() => cut.Find("select.journals-session").Change("Jan"));
        return cut;
    }

    /// <summary>
    /// Saves a balanced two-line GL entry for Jan through the service, not the UI. It keeps the
    /// generated number unless one is given and returns the number the save reports.
    /// </summary>
    private async Task<string> SavedEntry(string number = null)
    {
        var service = _ctx.Services.GetRequiredService<ISoltaRoDataService>();
        var entry = await service.GetNewEntry("GL", [new() { DimensionName = "Period", HierarchyName = "Period", ElementName = "Jan" }]);
        entry.Descriptor.EntryNumber = number ?? entry.Descriptor.EntryNumber;
        entry.Descriptor.Description = "Accrual";
        entry.Lines =
        [
            new() { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Cash" }, DebitAmount = 40 },
            new() { LineSelections = new() { ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Sales" }, CreditAmount = 40 }
        ];
        return (await service.SaveEntry("GL", entry)).Descriptor.EntryNumber;
    }

    /// <summary>
    /// Posts a saved entry through UpdateEntries with Jan as its session, so its lines reach the
    /// cube before a test renders.
    /// </summary>
    private async Task<string> PostedEntry()
    {
        var service = _ctx.Services.GetRequiredService<ISoltaRoDataService>();
        var number = await SavedEntry();
        await service.UpdateEntries("GL", new() { SessionElements = new() { ["Period"] = "Jan" }, EntryActions = new() { [number] = JournalEntryAction.Post } });
        return number;
    }

    /// <summary>
    /// Each tab's view is looked up in AppBody.Tabs and rendered through DynamicComponent. With the
    /// data service a bare fake, each shows its configuration message.
    /// </summary>
    [Fact]
    public void Shell_JournalTabsShowTheirViews()
    {
        // As in the running app here, without the journals database: each view tells so.
        _ctx.Services.AddScoped(_ => Fake<ISoltaRoDataService>.Create());
        foreach (var (tab, view) in new[] { ("journals", "#journal_summary_container"), ("eliminations", "#eliminations_summary_container"), ("reports", "#reports_container") })
        {
            var shown = _ctx.Render<Microsoft.AspNetCore.Components.DynamicComponent>(p => p.Add(d => d.Type, AppBody.Tabs.Single(t => t.Key == tab).View));
            Assert.Contains("Configuration", shown.WaitForElement(view).TextContent);
        }
    }

    [Fact]
    public async Task JournalsTab_CreatesEditsSavesFindsPostsAndDeletesEntries()
    {
        var cut = RenderOnJanuary();
        // The view renders from background work as well: each step waits for a settled element.
        void Do(Action step) => cut.WaitForAssertion(step);

        // A new entry, its lines chosen and balanced, saved; then found in the list.
        string NewEntry()
        {
            // Clears the store so Assert.Single below sees only the entry this call created.
            _entries.Clear();
            Do(() => cut.Find("#journals_button_new:not([disabled])").Click());
            Do(() => cut.Find("#journal_input_description").Change("Accrual"));
            Do(() => Pick(cut, 0, "C1", "None", "Cash"));
            Do(() => cut.Find("input.journal-debit").Change("40"));
            Do(() => cut.Find("#journal_button_addline").Click());
            Do(() => Pick(cut, 1, "C1", "None", "Sales"));
            Do(() => cut.FindAll("input.journal-credit")[1].Change("40"));
            // Debit 40 on Cash against credit 40 on Sales, so the totals show 40 and the entry can
            // be saved.
            Do(() => Assert.Contains("40", cut.Find("tr.journal-total-line").TextContent));
            Do(() => cut.Find("#journal_button_save").Click());
            Do(() => Assert.Contains("(Saved)", cut.Find(".journal-description-title").TextContent));
            Do(() => cut.Find("#journal_button_close").Click());
            Do(() => cut.Find("#journals_button_find").Click());
            Do(() => Assert.Contains("Saved", cut.Find("table.journal-descriptors").TextContent));
            // Ticking the row's checkbox selects the entry for the list's buttons.
            Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
            return Assert.Single(_entries.Keys);
        }

        // The number is the period's JECode, a slash and the JE suffix's four-digit counter.
        Assert.Matches("^2601/[0-9]{4}$", NewEntry());
        Do(() => cut.Find("#journals_button_delete:not([disabled])").Click());
        Do(() => Assert.Empty(cut.FindAll("table.journal-descriptors")));
        Assert.Empty(_entries);

        // Approved and posted, the cube takes the lines.
        var number = NewEntry();
        // Approving comes first because posting acts on the approved entry; each step waits for
        // the list to show the new status.
        foreach (var (action, status) in new[] { ("approve", "Approved"), ("post", "Posted") })
        {
            Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
            Do(() => cut.Find($"#journals_button_{action}:not([disabled])").Click());
            Do(() => Assert.Contains(status, cut.Find("table.journal-descriptors").TextContent));
        }
        var service = _ctx.Services.GetRequiredService<ISoltaRoDataService>();
        var cash = new SoltaRoCubeCellQueryDto { MemberNames = new() { ["Period"] = "Jan", ["Company"] = "C1", ["Partner"] = "None", ["Account"] = "Cash" }, ReferenceId = "cash" };
        // The 40 debit is added to Cash's starting 500, giving 540.
        Assert.Equal(540, Assert.Single(await service.GetCubeValues("GL", [cash])).NumericValue);

        // Opened from the list, a posted entry is read-only and can't be deleted; unposted, the cube is as before.
        Do(() => cut.Find("a.journal-open").Click());
        Do(() => Assert.True(cut.Find("#journal_input_description").HasAttribute("disabled")));
        // Posting kept the stored entry's two lines.
        Assert.Equal(2, JsonConvert.DeserializeObject<JournalEntryDto>(_entries[number]).Lines.Count);
        Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
        // A posted entry's Delete stays disabled while Unpost is enabled.
        Do(() => Assert.True(cut.Find("#journals_button_delete").HasAttribute("disabled")));
        Do(() => cut.Find("#journals_button_unpost:not([disabled])").Click());
        Do(() => Assert.Contains("Unposted", cut.Find("table.journal-descriptors").TextContent));
        // Unposting takes the 40 back out, leaving Cash at its starting 500.
        Assert.Equal(500, Assert.Single(await service.GetCubeValues("GL", [cash])).NumericValue);
        Assert.Empty(_notices);
    }

    [Fact]
    public void JournalEditor_DeletingALineTakesItOutOfTheTotals()
    {
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.Find("#journals_button_new:not([disabled])").Click());
        Do(() => cut.Find("input.journal-debit").Change("40"));
        Do(() => cut.Find("#journal_button_addline").Click());
        Do(() => cut.FindAll("input.journal-credit")[1].Change("25"));
        Do(() => Assert.Contains("25", cut.Find("tr.journal-total-line").TextContent));
        Do(() => cut.FindAll("button.journal-delete-line")[1].Click());
        Do(() => Assert.DoesNotContain("25", cut.Find("tr.journal-total-line").TextContent));
    }

    [Fact]
    public async Task JournalsTab_PostsASavedEntryStraightFromTheList()
    {
        // The journals service posts a saved entry, approving it on the way, as the add-in does.
        await SavedEntry();
        // The entry already exists before rendering, so Find lists it for the Post button.
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.Find("#journals_button_find").Click());
        Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
        Do(() => cut.Find("#journals_button_post:not([disabled])").Click());
        Do(() => Assert.Contains("Posted", cut.Find("table.journal-descriptors").TextContent));
        Assert.Empty(_notices);
    }

    /// <summary>
    /// Edits a stand-alone cube model through the settings sidebar. AbsoluteThenPercentage makes
    /// the Percentage Tolerance box appear.
    /// </summary>
    [Fact]
    public void CubeSettings_ICSuffixAndPercentageToleranceSetTheirOwnValues()
    {
        var cube = new CubeModel(new SaveCubeModel { Id = "gl", Name = "GL", IsICElimsEnabled = true });
        cube.GetMetadata<CubeICElimsMetadata>().Type = ICElimsToleranceType.AbsoluteThenPercentage;
        var cut = _ctx.Render<CubeSettingsSidebar>(p => p.Add(s => s.CubeModel, cube));
        // Finds the input of the row whose trimmed title matches exactly. Single throws if no row
        // or several rows match.
        IElement Box(string row) => cut.FindAll(".property-list-row").Single(r => r.QuerySelector(".property-list-row-title")?.TextContent.Trim() == row).QuerySelector("input")!;
        Box("IC Entry Suffix Definition").Change("ICX");
        Box("Percentage Tolerance").Change("0.05");
        // The IC suffix box writes only the IC setting; the journal suffix definition stays "JE".
        Assert.Equal(("JE", "ICX"), (cube.GetMetadata<CubeJEMetadata>().SuffixDefinition, cube.GetMetadata<CubeICElimsMetadata>().SuffixDefinition));
        // The percentage box writes Tolerance2 only; Tolerance1 is expected to stay at 10.
        Assert.Equal((10d, 0.05), (cube.GetMetadata<CubeICElimsMetadata>().Tolerance1, cube.GetMetadata<CubeICElimsMetadata>().Tolerance2));
    }

    [Fact]
    public async Task JournalEditor_SavesAnOpenedEntryUnderItsOwnNumber()
    {
        // A number typed in Save As, or uploaded from the add-in, need not hold the prefix's "/".
        await SavedEntry("ACC-1");
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.Find("#journals_button_find").Click());
        Do(() => cut.Find("a.journal-open").Click());
        // The title shows the number exactly as stored.
        Do(() => Assert.Equal("Entry ACC-1 (Saved)", cut.Find(".journal-description-title").TextContent));
        Do(() => cut.Find("#journal_input_description").Change("Accrual reviewed"));
        Do(() => cut.Find("#journal_button_save").Click());
        // The new description replaces the stored entry under its own key rather than creating a
        // second one.
        Do(() => Assert.Contains("Accrual reviewed", Assert.Single(_entries).Value));
        Assert.Equal("ACC-1", _entries.Keys.Single());
    }

    /// <summary>
    /// Changes an opened entry's amounts to 60 each and sets a note, saves, reloads to check both
    /// came back, then posts and reads both accounts from the cube.
    /// </summary>
    [Fact]
    public async Task JournalEditor_OpenedEntrysLinesAndNotesAreSavedAndPostedToBothAccounts()
    {
        var number = await SavedEntry();
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        IElement Note() => cut.FindAll("tr.journal-line input:not(.journal-debit):not(.journal-credit)")[0];
        Do(() => cut.Find("#journals_button_find").Click());
        Do(() => cut.Find("a.journal-open").Click());
        Do(() => cut.FindAll("input.journal-debit")[0].Change("60"));
        Do(() => cut.FindAll("input.journal-credit")[1].Change("60"));
        Do(() => Note().Change("fix"));
        Do(() => cut.Find("#journal_button_save").Click());
        Do(() => Assert.Contains("fix", _entries[number]));
        Do(() => cut.Find("#journal_button_reload").Click());
        // The reload shows the stored note and amount, not just what was typed.
        Do(() => Assert.Equal(("fix", "60"), (Note().GetAttribute("value"), cut.FindAll("input.journal-debit")[0].GetAttribute("value"))));

        // Posted, the debit account (Cash, 500) rises by 60 and the credit account (Sales) holds its credit of 60.
        Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
        Do(() => cut.Find("#journals_button_post:not([disabled])").Click());
        Do(() => Assert.Contains("Posted", cut.Find("table.journal-descriptors").TextContent));
        SoltaRoCubeCellQueryDto Cell(string account) => new() { MemberNames = new() { ["Period"] = "Jan", ["Company"] = "C1", ["Partner"] = "None", ["Account"] = account }, ReferenceId = account };
        var values = await _ctx.Services.GetRequiredService<ISoltaRoDataService>().GetCubeValues("GL", [Cell("Cash"), Cell("Sales")]);
        // Cash holds 500 + 60 = 560, and Sales, with no cell in the model, shows 60.
        Assert.Equal(new[] { 560d, 60d }, values.Select(v => v.NumericValue));
        Assert.Empty(_notices);
    }

    /// <summary>
    /// Approving the entry from the list while it is open in the editor must reopen it as Approved,
    /// with its description read-only.
    /// </summary>
    [Fact]
    public async Task JournalsTab_AnOpenEntryApprovedFromTheListReopensApproved()
    {
        var number = await SavedEntry();
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.Find("#journals_button_find").Click());
        Do(() => cut.Find("a.journal-open").Click());
        Do(() => Assert.Contains($"{number} (Saved)", cut.Find(".journal-description-title").TextContent));
        Do(() => cut.Find("table.journal-descriptors input[type=checkbox]").Change(true));
        Do(() => cut.Find("#journals_button_approve:not([disabled])").Click());
        Do(() => Assert.Contains("Approved", cut.Find("table.journal-descriptors").TextContent));
        Do(() => cut.Find("a.journal-open").Click());
        Do(() => Assert.Contains($"{number} (Approved)", cut.Find(".journal-description-title").TextContent));
        Assert.True(cut.Find("#journal_input_description").HasAttribute("disabled"));
    }

    /// <summary>
    /// Choosing the Plan cube while a GL entry is open switches the session list to Plan's Version.
    /// Reload, save and save as must still act on the entry's own cube and period.
    /// </summary>
    [Fact]
    public async Task JournalEditor_KeepsToItsEntrysCube_WhenAnotherCubeIsChosen()
    {
        var number = await SavedEntry();
        var cut = RenderOnJanuary();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.Find("#journals_button_find").Click());
        Do(() => cut.Find("a.journal-open").Click());
        Do(() => Assert.Contains($"{number} (Saved)", cut.Find(".journal-description-title").TextContent));
        Do(() => cut.Find("#journals_select_cube").Change("plan"));
        // The session select now shows Plan's only Version member.
        Do(() => Assert.Equal("Actual", cut.Find("select.journals-session").GetAttribute("value")));

        // Reloaded, saved twice and saved as, the entry stays in its cube and its period.
        Do(() => cut.Find("#journal_button_reload:not([disabled])").Click());
        Do(() => Assert.Contains($"{number} (Saved)", cut.Find(".journal-description-title").TextContent));
        foreach (var description in new[] { "Accrual 1", "Accrual 2" })
        {
            Do(() => cut.Find("#journal_input_description").Change(description));
            Do(() => cut.Find("#journal_button_save").Click());
            // Each save overwrites the stored entry under its number.
            Do(() => Assert.Contains(description, _entries[number]));
        }
        Do(() => cut.Find("#journal_button_saveas").Click());
        // Save As adds a second stored entry and keeps the first.
        Do(() => Assert.Equal(2, _entries.Count));
        // Both entries keep Period Jan, so neither was moved to the Plan cube's session.
        Assert.All(_entries.Values, json => Assert.Equal("Jan", JsonConvert.DeserializeObject<JournalEntryDto>(json).HeaderSelections["Period"]));
        Assert.Empty(_notices);
    }

    /// <summary>
    /// A step on the eliminations tab, taken once no load is under way: the tab loads a chosen cube in
    /// the background, behind the loader that keeps a user from choosing until it ends.
    /// </summary>
    private static void Settled(IRenderedComponent<IntercompanyEliminationsView> cut, Action step) =>
        cut.WaitForAssertion(() => { Assert.Empty(cut.FindAll(".k-loader-container")); step(); });

    /// <summary>
    /// Chooses GL, Jan and Group, finds the intercompany balance, exports it and checks the
    /// workbook's accounts, then generates the elimination journal and checks its lines.
    /// </summary>
    [Fact]
    public async Task EliminationsTab_FindsTheBalanceAndCreatesItsEliminationJournal()
    {
        var exporter = _ctx.JSInterop.SetupModule("./_content/ElneNia.SoltaRo.Web.Common/fileExporter.js");
        // SetVoidResult completes the save call, so the export's await returns.
        exporter.SetupVoid("save", _ => true).SetVoidResult();
        var cut = _ctx.Render<IntercompanyEliminationsView>();
        void Do(Action step) => Settled(cut, step);
        foreach (var (combo, choice) in new[] { ("Cube", "GL"), ("Period", "Jan"), ("Hierarchy", "Group") })
        {
            // Each choice waits until its option exists, since the options load after the previous
            // choice.
            Do(() => cut.Find($"option[value='{choice}']"));
            Do(() => cut.Find($"input[placeholder='Select a {combo}']").Change(choice));
        }
        Do(() => cut.Find("button[title='Find Balances']:not([disabled])").Click());
        // The unmatched pair is C1's ICRec of 100 against C2's ICPay of 90.
        Do(() => Assert.Contains("ICPay", cut.Find("#eliminations_summary_container").TextContent));
        // Exported, the balance's row holds its accounts and the offset account.
        Do(() => cut.Find("button[title='Export to Excel']:not([disabled])").Click());
        cut.WaitForAssertion(() => Assert.Single(exporter.Invocations, i => i.Identifier == "save"));
        // The exported xlsx is a zip package. All its xl/ parts are read as text so the account
        // names can be searched.
        var book = new System.IO.Compression.ZipArchive(new MemoryStream((byte[])exporter.Invocations.Single(i => i.Identifier == "save").Arguments[2]));
        var xml = string.Concat(book.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.All(new[] { "ICRec", "ICPay", "Diff" }, account => Assert.Contains(account, xml));
        Do(() => cut.Find("button[title^='Generate']:not([disabled])").Click());
        cut.WaitForAssertion(() => Assert.Single(_entries));
        var lines = JsonConvert.DeserializeObject<JournalEntryDto>(_entries.Values.Single()).Lines;
        // Lines come in order: the IC account, its corresponding account, then its out-of-balance
        // account.
        Assert.Equal(new[] { "ICRec", "ICPay", "Diff" }, lines.Select(l => l.LineSelections["Account"]));
        // Every line is booked on Elim, Group's elimination company.
        Assert.All(lines, l => Assert.Equal("Elim", l.LineSelections["Company"]));
    }

    [Fact]
    public void EliminationsTab_AnotherCubeStartsWithNoHierarchyChosen()
    {
        // Plan, made an eliminations cube too, has no hierarchies: the one chosen for GL is not its own.
        _plan.IsICElimsEnabled = true;
        // Plan gets Account as its company dimension, enough for it to be offered as an
        // eliminations cube.
        _plan.Metadata.SetMetadata(new CompanyDimensionMetadata { DimensionName = "Account" });
        var cut = _ctx.Render<IntercompanyEliminationsView>();
        void Do(Action step) => Settled(cut, step);
        // Group is chosen for GL, then the cube changes to Plan, which has no elimination
        // hierarchies.
        foreach (var (combo, choice) in new[] { ("Cube", "GL"), ("Period", "Jan"), ("Hierarchy", "Group"), ("Cube", "Plan"), ("Version", "Actual") })
        {
            Do(() => cut.Find($"option[value='{choice}']"));
            Do(() => cut.Find($"input[placeholder='Select a {combo}']").Change(choice));
        }
        // With no hierarchy chosen for Plan, Find Balances stays disabled.
        Do(() => Assert.True(cut.Find("button[title='Find Balances']").HasAttribute("disabled")));
    }

    [Fact]
    public void EliminationsTab_ComingBackRestoresTheChoices()
    {
        var cut = _ctx.Render<IntercompanyEliminationsView>();
        void Do(Action step) => Settled(cut, step);
        foreach (var (combo, choice) in new[] { ("Cube", "GL"), ("Period", "Jan"), ("Hierarchy", "Group") })
        {
            Do(() => cut.Find($"option[value='{choice}']"));
            Do(() => cut.Find($"input[placeholder='Select a {combo}']").Change(choice));
        }
        Do(() => cut.Find("button[title='Find Balances']:not([disabled])"));
        string saved = null;
        // The latest localStorage.setItem value, its second argument, holds the saved choices
        // including the Group hierarchy.
        Do(() => Assert.Contains("Group", saved = (string)_ctx.JSInterop.Invocations["localStorage.setItem"].Last().Arguments[1]));
        // A later view sees the saved key exist and gets back the value captured above.
        _ctx.JSInterop.Setup<bool>("localStorage.hasOwnProperty", _ => true).SetResult(true);
        _ctx.JSInterop.Setup<string>("localStorage.getItem", _ => true).SetResult(saved);
        var again = _ctx.Render<IntercompanyEliminationsView>();
        // The new view is usable at once, with its choices restored from local storage.
        Settled(again, () => again.Find("button[title='Find Balances']:not([disabled])"));
    }

    [Fact]
    public async Task ReportsTab_RunsTheThreeReportsAndExportsThemToExcelAndPdf()
    {
        // Posted before rendering so every report has an entry to show.
        var number = await PostedEntry();
        var exporter = _ctx.JSInterop.SetupModule("./_content/ElneNia.SoltaRo.Web.Common/fileExporter.js");
        exporter.SetupVoid("save", _ => true).SetVoidResult();

        var cut = _ctx.Render<JournalsReportsView>();
        // The view renders from background work as well: each step waits for a settled element.
        foreach (var (report, exports) in new[] { ("Journal Summary Report", new[] { "Export PDF", "Export Excel" }),
                     ("Journals By Number Report", new[] { "PDF 1 per Page", "Excel Multi per Sheet" }), ("Journals By Account Report", new string[0]) })
        {
            cut.WaitForAssertion(() => cut.FindAll(".reports-tree tr").First(row => row.TextContent.Contains(report)).Click());
            cut.WaitForAssertion(() => cut.Find("option[value='GL']"));
            cut.WaitForAssertion(() => cut.Find("input[placeholder='Select a Cube']").Change("GL"));
            cut.WaitForAssertion(() => cut.Find("button[title='Run Report']:not([disabled])").Click());
            // The by-number report heads each entry with its details (its title aside), the others name it.
            var shown = report.Contains("Number") ? "Accrual" : number;
            cut.WaitForAssertion(() => Assert.Contains(shown, cut.Find(".reports-splitter-right-pane").TextContent));
            foreach (var export in exports)
            {
                // Save calls are counted before each click, and exactly one more must follow it.
                // Two exports for each of the first two reports make the four files checked below.
                var count = exporter.Invocations.Count(i => i.Identifier == "save");
                cut.WaitForAssertion(() => cut.Find($"button[title='{export}']:not([disabled])").Click());
                cut.WaitForAssertion(() => Assert.Equal(count + 1, exporter.Invocations.Count(i => i.Identifier == "save")));
            }
        }

        // The partner filter offers the members the journals use.
        Assert.Equal(["None"], cut.FindAll("input[placeholder='Partner Filter'] + datalist option").Select(o => o.GetAttribute("value")));

        // The user chosen in the filters reaches the journals database with the report's query.
        cut.WaitForAssertion(() => cut.FindAll(".reports-tree tr").First(row => row.TextContent.Contains("Journal Summary Report")).Click());
        cut.WaitForAssertion(() => cut.Find("input[placeholder='Select a Cube']").Change("GL"));
        cut.WaitForAssertion(() => cut.Find("input[placeholder='Select a User']").Change("admin"));
        cut.WaitForAssertion(() => cut.Find("button[title='Run Report']:not([disabled])").Click());
        // The user arrives at the journals database as an AuthorId filter on the query.
        cut.WaitForAssertion(() => Assert.Contains(_lastFilters, f => f.FilterType == JournalEntryFilterType.AuthorId && f.FilterParameter1 == "admin"));

        var saved = exporter.Invocations.Where(i => i.Identifier == "save").Select(i => ((string)i.Arguments[0], (byte[])i.Arguments[2])).ToList();
        Assert.Equal(4, saved.Count);
        // Each file's first four bytes must match its type: the PDF header for .pdf files, the zip
        // signature for the Excel workbooks.
        Assert.All(saved, file => Assert.Equal(file.Item1.EndsWith(".pdf") ? "%PDF" : "PK\u0003\u0004", System.Text.Encoding.Latin1.GetString(file.Item2, 0, 4)));
        Assert.Empty(_notices);
    }

    [Fact]
    public void ReportsTab_AnotherCubeOrReportStartsAfresh()
    {
        // Adds an enabled group named Accruals to GL, the first cube the repository fake returns.
        _ctx.Services.GetRequiredService<IDatabaseRepositoryService>().GetCubes().OfType<SaveCubeModel>().First().Groups.Add(new() { Id = "acc", Name = "Accruals", IsEnabled = true });
        var cut = _ctx.Render<JournalsReportsView>();
        void Do(Action step) => cut.WaitForAssertion(step);
        Do(() => cut.FindAll(".reports-tree tr").First(row => row.TextContent.Contains("Journal Summary Report")).Click());
        // GL and its Accruals group are chosen, then the cube changes to Plan, which has no
        // groups.
        foreach (var (combo, choice) in new[] { ("Cube", "GL"), ("Group", "Accruals"), ("Cube", "Plan") })
        {
            Do(() => cut.Find($"option[value='{choice}']"));
            Do(() => cut.Find($"input[placeholder='Select a {combo}']").Change(choice));
        }
        // Plan offers no group options, so the GL group must not carry over.
        Do(() => Assert.Empty(cut.FindAll("input[placeholder='Select a Group'] + datalist option")));
        Do(() => cut.Find("button[title='Run Report']:not([disabled])").Click());
        // The run for Plan sends a status filter but no group filter.
        Do(() => Assert.Contains(_lastFilters, f => f.FilterType == JournalEntryFilterType.EntryStatus));
        Assert.DoesNotContain(_lastFilters, f => f.FilterType == JournalEntryFilterType.Group);
        Do(() => cut.Find("input[placeholder='Select a Cube']").Change("GL"));
        // Choosing GL again restores its Accruals group.
        Do(() => Assert.Equal("Accruals", cut.Find("input[placeholder='Select a Group']").GetAttribute("value")));
        Do(() => cut.Find("button[title='Run Report']:not([disabled])").Click());

        // Another report shows no output until it is run.
        Do(() => Assert.Contains("No records", cut.Find(".reports-summary-output-body").TextContent));
        // Cleared, the entry # filter hides that output too, and stays cleared for the cube.
        Do(() => cut.Find("input[placeholder='Entry # Filter']").Change("ACC"));
        // Blur commits the typed entry # filter before the report runs.
        Do(() => cut.Find("input[placeholder='Entry # Filter']").Blur());
        Do(() => cut.Find("button[title='Run Report']:not([disabled])").Click());
        Do(() => cut.Find(".reports-summary-output-body"));
        // Clearing the filter hides the output until the report is run again.
        Do(() => cut.Find("span.k-clear-value").Click());
        Do(() => Assert.Empty(cut.FindAll(".reports-summary-output-body")));
        Do(() => cut.Find("input[placeholder='Select a Cube']").Change("GL"));
        // The cleared filter stays empty after GL is chosen again.
        Do(() => Assert.Equal("", cut.Find("input[placeholder='Entry # Filter']").GetAttribute("value")));
        Do(() => cut.FindAll(".reports-tree tr").First(row => row.TextContent.Contains("Journals By Account Report")).Click());
        // The by-account report shows no output, since it has not been run.
        Do(() => Assert.Empty(cut.FindAll(".reports-byaccount-output-body")));
    }
}
