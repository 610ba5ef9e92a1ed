using System.Diagnostics;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using DimensionJournalEntryType = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types.DimensionJournalEntryType;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using Microsoft.Extensions.Logging.Abstractions;
using TM1Server;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The app's API with the add-in's REST client as caller, on an install whose native user, TM1
/// connection (to the TM1 stand-in) and journal cube are written where the app's own services keep them.
/// </summary>
public class ApiTests(ApiTests.App app) : IClassFixture<ApiTests.App>
{
    /// <summary>
    /// Email and Password are the native account the fixture seeds. Cube must equal the cube name
    /// in Model and in the saved cube definition, because the tests reach the cube by that name.
    /// </summary>
    const string Email = "ann@example.com", Password = "Corr3ct-horse!", Cube = "Journals";

    const string Model = """
    {
      "users": [ { "name": "admin", "password": "apple", "groups": [ "ADMIN" ] } ],
      "dimensions": [
        { "name": "Period", "elements": [ { "name": "Jan" } ], "subsets": [ { "name": "JE", "elements": [ "Jan" ] } ] },
        { "name": "Company", "elements": [ { "name": "Group", "type": "Consolidated" }, { "name": "Americas", "type": "Consolidated" }, { "name": "ACME" } ],
          "edges": [ { "parent": "Group", "child": "Americas", "weight": 1 }, { "parent": "Americas", "child": "ACME", "weight": 1 } ],
          "subsets": [ { "name": "JE", "elements": [ "ACME" ] } ] },
        { "name": "Account", "elements": [ { "name": "4000" }, { "name": "5000" } ], "attributes": [ { "name": "JEAccType" } ], "subsets": [ { "name": "JE", "elements": [ "4000", "5000" ] } ] }
      ],
      "cubes": [ { "name": "Journals", "dimensions": [ "Period", "Company", "Account" ] } ]
    }
    """;

    /// <summary>The TM1 stand-in and the app on its install, started once for the tests below.</summary>
    public class App : IAsyncLifetime
    {
        /// <summary>
        /// Both fields are assigned in InitializeAsync, which xUnit runs before any test of the
        /// class; the null-forgiving initialisers cover only the time before that.
        /// </summary>
        Tm1StandIn _tm1 = null!;
        Process _app = null!;
        /// <summary>
        /// Filled through NewInstall's out parameter; every test reads it to reach the app.
        /// </summary>
        public int Port;

        public async Task InitializeAsync()
        {
            // JsonSettings is static, so the binder is initialised once per test process and stays
            // set for later fixtures.
            if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
            // NewInstall returns the install folder and gives back the port the app will listen
            // on.
            var install = WebAppStartTests.NewInstall(out Port);
            File.WriteAllText(Path.Combine(install, "model.json"), Model);
            _tm1 = await Tm1StandIn.StartAsync(Path.Combine(install, "model.json"), 0);

            // The repository sits on the path the install's bootstrapper settings resolve, so what
            // is written here is what the started app later reads.
            var repository = new FileRepositoryStorageService(
                new RepoPathService(new BootstrapperSettingsService(install).GetEffectiveRepositoryPath()), new NullRepositoryCacheService());
            var authentication = new AuthenticationRepositoryService(repository);
            // A fresh install reads as ActiveDirectory, whose accounts stand one per permission set.
            authentication.SetAuthenticationType(AuthenticationType.ActiveDirectory, Email);
            // Single throws unless exactly one account exists after the switch, so a different
            // seed fails the fixture at once.
            var user = authentication.GetAccounts().Single();
            // Hashed with ASP.NET Core Identity's hasher for the app's user type, so a sign-in
            // with the plain Password can be checked against it.
            user.PasswordHash = new PasswordHasher<IApplicationUser>().HashPassword(user, Password);
            user.PasswordExpired = false;
            authentication.SetAccount(user);
            var permissionSet = authentication.GetPermissionSets().Single();
            permissionSet.MappedPAUserId = "admin";
            authentication.SetPermissionSet(permissionSet);

            // Where DatasourceRepositoryService and DatabaseRepositoryService keep the workspace's connections and cubes.
            repository.SetItem("Segments/Default/Datasources/pa/connection.json", new List<IDatasourceConnection>
            {
                new TM1StoredImpersonatingConnection { Id = "pa", FriendlyName = SoltaRoDataService.PAConnectionId, System = "Planning",
                    Enabled = true, Address = "127.0.0.1", Port = _tm1.Port, Username = "admin", Password = "apple" }
            });
            var cube = new SaveCubeModel { Id = "je", Name = Cube };
            // Each dimension gets its journal-entry role: Period is the session, Company the
            // header and Account the line. It also gets the same cube and display order, 0 to 2,
            // which is the order JournalCubeIsListed expects back.
            foreach (var (name, type, order) in new[] { ("Period", DimensionJournalEntryType.Session, 0), ("Company", DimensionJournalEntryType.Header, 1), ("Account", DimensionJournalEntryType.Line, 2) })
                cube.Dimensions.Add(new SaveDimensionModel { Id = name, Name = name, JEType = type, CubeOrder = order, DisplayOrder = order });
            // These two metadata entries name the dimensions the listed cube reports as
            // AccountDimension and CompanyDimension.
            cube.Metadata.SetMetadata(new AccountDimensionMetadata { DimensionName = "Account" });
            cube.Metadata.SetMetadata(new CompanyDimensionMetadata { DimensionName = "Company" });
            repository.SetItem("Segments/Default/Database/Cubes/je.json", cube);
            // The workspace's access token, as the web hook trigger's editor hands it out.
            repository.SetItem("Segments/Default/LocalAPI/settings.json", new LocalAPISettings { AccessTokenNew = "hook-token" });

            // The process is kept so DisposeAsync can kill it.
            _app = WebAppStartTests.StartApp(install);
            // Polls at most 60 times, a second apart, and stops early if the process exits. The
            // fixture returns on the first successful ping. Otherwise it falls through after about
            // a minute, and the tests then fail on connection.
            for (var i = 0; i < 60 && !_app.HasExited; i++)
            {
                // While the app is still starting, a refused call surfaces as
                // ConnectionFailedException and is swallowed so the loop retries.
                try { if (Client(Port, Password).PingApiServer()) return; }
                catch (ConnectionFailedException) { }
                await Task.Delay(1000);
            }
        }

        public async Task DisposeAsync()
        {
            _app.Kill(true);
            await _tm1.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds a new bearer-token client on every call, aimed at the local machine and signed in as
    /// Email with the given password, so a wrong password never touches another test's client.
    /// </summary>
    static AppServerService Client(int port, string password)
    {
        var client = new AppServerService(NullLogger.Instance, new BearerTokenClientConnection(NullLogger.Instance,
            new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)port }));
        client.SetUserCredentials(Email, password);
        return client;
    }

    [Fact]
    public void NativeUserConnectsAndWrongPasswordIsRefused()
    {
        // The app answers with the name as a JSON string, which the client keeps as it reads it.
        Assert.Contains(Email, Client(app.Port, Password).WhoAmI()?.SoltaRoUserName);
        // With a wrong password the call throws ConnectionFailedException instead of returning
        // null.
        Assert.Throws<ConnectionFailedException>(() => Client(app.Port, "wrong").WhoAmI());
    }

    [Fact]
    public void JournalCubeIsListed_AndItsMembersValidated()
    {
        var client = Client(app.Port, Password);
        var cube = Assert.Single(client.GetAllSoltaRoCubes());
        // The account and company dimensions come from the metadata saved with the cube in the
        // fixture.
        Assert.Equal((Cube, "Account", "Company"), (cube.Name, cube.AccountDimension.Name, cube.CompanyDimension.Name));
        Assert.Equal(["Period", "Company", "Account"], cube.CubeDimensions.Select(d => d.Name));

        // ReferenceId tags each query so its answer can be matched back: a is the existing 4000
        // and b the missing 9999.
        var members = client.ValidateSoltaRoMemberNames(Cube, [
            new SoltaRoValidateMemberQueryDto { DimensionName = "Account", MemberName = "4000", ReferenceId = "a" },
            new SoltaRoValidateMemberQueryDto { DimensionName = "Account", MemberName = "9999", ReferenceId = "b" }], false, true);
        // Answers are expected in query order, each returning its ReferenceId as
        // OriginalReferenceId.
        Assert.Equal([("a", true), ("b", false)], members.Select(m => (m.OriginalReferenceId, m.IsValid)));
    }

    [Fact]
    public void IntercoNodeCandidates_AreTheDimensionsConsolidatedMembers_ByName()
    {
        // Only Group and Americas are consolidated in Model. The expected list is sorted by name,
        // so Americas comes first although Group is declared first.
        Assert.Equal(["Americas", "Group"], Client(app.Port, Password).GetIntercoNodeCandidates("Company"));
    }

    [Fact]
    public async Task ApiCall_OpensTheUsersActiveWorkspace()
    {
        // The add-in's calls open the workspace the user last worked in, as the web logon does,
        // not merely the first one the user may open.
        var repository = new FileRepositoryStorageService(new RepoPathService(Directory.CreateTempSubdirectory().FullName), new NullRepositoryCacheService());
        var authentication = new AuthenticationRepositoryService(repository);
        authentication.SetAuthenticationType(AuthenticationType.ActiveDirectory, Email);
        var user = authentication.GetAccounts().Single();
        // The user's active workspace is Second, while the fake lists Default first, so picking
        // the first workspace would fail the assertion.
        user.Metadata.SetMetadata(new UserWorkspaceMetadata { ActiveWorkspaceId = "Second" });
        // The fake store's FindByIdAsync returns this same user for any id; the remaining manager
        // arguments are left null.
        var userManager = new UserManager<IApplicationUser>(Fake<IUserStore<IApplicationUser>>.Create(new() { ["FindByIdAsync"] = _ => Task.FromResult(user) }),
            null, null, null, null, null, null, null, null);
        var signIn = new SignInManager<IApplicationUser>(userManager, Fake<Microsoft.AspNetCore.Http.IHttpContextAccessor>.Create(),
            Fake<IUserClaimsPrincipalFactory<IApplicationUser>>.Create(), null, null, null, null);
        // Two workspaces with Default first, so the active one can be told apart from the first.
        var workspaces = Fake<IWorkspaceRepositoryService>.Create(new() { ["GetAllWorkspaceSettings"] = _ => new List<WorkspaceSettings> { new() { Id = "Default" }, new() { Id = "Second" } } });
        var session = new SingleTenantUserSession(signIn, authentication, workspaces, null, null, NullLogger<ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.IUserSession>.Instance);

        // The principal carries only the user's id, as NameIdentifier, under a Bearer identity.
        await session.AuthenticateUser(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Id)], "Bearer")));
        Assert.Equal("Second", session.GetWorkspaceId());
    }

    [Fact]
    public async Task WebHook_TakesTheWorkspacesAccessToken_AndRefusesAnother()
    {
        // A plain HttpClient, because the web hook is reached by URL with its token in the query
        // string.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{app.Port}/") };
        // hook-token equals AccessTokenNew in the fixture's LocalAPI settings; period is just an
        // extra query value.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await http.GetAsync("api/v1/webhook/p1/export?accessToken=hook-token&period=Jan")).StatusCode);
        // A different token and a missing token are both answered 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/webhook/p1/export?accessToken=other")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/webhook/p1/export")).StatusCode);
    }

    [Fact]
    public async Task JournalRoutes_ReachTheJournalsService_WhichNeedsTheJournalsDatabase()
    {
        // The journals database is SQL Server, which can't be had here: each route, sent as the
        // client's own tasks send it, is answered by the journals service failing to reach it.
        var log = NullLogger.Instance;
        // The journal tasks take a connection directly, so credentials are set on it before any
        // task runs.
        var connection = new BearerTokenClientConnection(log, new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)app.Port });
        connection.SetCredentials(Email, Password);
        // The entry number set here is the same one the update and delete below refer to.
        var entry = new JournalEntryDto();
        entry.Descriptor.EntryNumber = "JE/1";
        // Each request object only builds a body, and its RequestBody is handed to the matching
        // task.
        var save = new PostJournalEntrySaveTaskRequest(log);
        save.CreateRequestBody(entry);
        var query = new PostJournalEntryQueryTaskRequest(log);
        query.CreateRequestBody(new JournalEntryQueryDto { Filters = [], SortOption = new JournalEntrySortOption() });
        var update = new PostJournalEntriesUpdateTaskRequest(log);
        update.CreateRequestBody(new JournalEntriesUpdateRequestDto { EntryActions = { ["JE/1"] = JournalEntryAction.Post } });
        // All four tasks target the journals cube and are sent once each, then checked the same
        // way.
        foreach (var task in new IRESTTask[]
                 {
                     new PostJournalEntrySaveTask(log, connection, "save", Cube, save.RequestBody),
                     new PostJournalEntriesQueryTask(log, connection, "list", Cube, query.RequestBody),
                     new PostJournalEntriesUpdateTask(log, connection, "post", Cube, update.RequestBody),
                     new DeleteJournalEntryTask(log, connection, "delete", Cube, "JE/1"),
                 })
        {
            // DeleteTaskResult serves as a reader for every task's response; here it only exposes
            // the failure and its message.
            var result = new DeleteTaskResult(log, await task.Execute(default));
            Assert.False(await result.ValidateResult());
            // This is the journals service's own error on reaching SQL Server, so the route did
            // get as far as the service.
            Assert.Contains("connection to the specified SQL server", result.ResponseErrorMessage.ErrorMessage);
        }
    }
}
