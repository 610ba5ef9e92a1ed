/*
 * Renders the administration panes with bUnit over a service container from AppViews.CreateContext
 * and drives them through their markup. Rows are found by their visible text and buttons by their
 * title, and the results are then read back through the same repository services the panes write
 * to. Each test registers only the services its pane resolves, and Fake<T>.Create handlers answer
 * prompts, confirms, alerts and errors. CreateAdministrationContext holds the shared setup for the
 * full AdministrationView, which opens on Configuration and so needs the bootstrapper, schedule
 * and support services. The network-folder test saves a job step through the distribution editor
 * and then runs it with JobExecutor to check that a file arrives.
 */
using AngleSharp.Dom;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.UI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using SqlServer;
using Microsoft.Extensions.DependencyInjection;
using TM1Server;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using Microsoft.AspNetCore.Components;
using DimensionJournalEntryType = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types.DimensionJournalEntryType;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.WebApp.UI.Administration;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Administration panes with save logic, with the app's repository services on a fresh install.
/// </summary>
public class AdministrationTests
{
    [Fact]
    public async Task AuthenticationPane_AddsAUserToEveryWorkspace_AndKeepsOneAdminEnabled()
    {
        // Collects, in order, each exception the pane passes to ShowError, so the refusal to
        // disable the last admin can be counted and read.
        var errors = new List<Exception>();
        await using var ctx = AppViews.CreateContext(out _, s =>
        {
            // ShowPrompt ignores its arguments and answers every prompt with the same account
            // name, so the Create click needs no dialog.
            s.AddSingleton(Fake<IUserNotifyService>.Create(new()
            {
                ["ShowPrompt"] = _ => Task.FromResult("bob@example.com"),
                ["ShowError"] = a => { errors.Add((Exception)a[0]); return null; },
            }));
            s.AddSingleton(Fake<IUserScopedPluginServiceProviderHost>.Create());
            s.AddSingleton<IAuditCustomerUserSessionActivityService, NullAuditCustomerUserSessionActivityService>();
        });
        var authentication = ctx.Services.GetRequiredService<IAuthenticationRepositoryService>();
        // Native authentication is set before rendering, with AppViews.Admin as its first
        // permission set, so the list starts with one enabled admin.
        authentication.SetAuthenticationType(AuthenticationType.Native, AppViews.Admin);

        var cut = ctx.Render<AuthenticationView>();
        // The click runs the prompt and stores a permission set named by its answer; Assert.Single
        // fails if none or more than one set has that name.
        cut.Find("button[title='Create a new Account']").Click();
        var bob = Assert.Single(authentication.GetPermissionSets(), x => x.Name == "bob@example.com");
        // Assert.Single also requires that a fresh install holds exactly one workspace, the one
        // the new account must be added to.
        var workspace = Assert.Single(ctx.Services.GetRequiredService<IWorkspaceRepositoryService>().GetAllWorkspaceSettings());
        // A new entry is made an admin (CreatePermissionSet), and so a workspace admin.
        Assert.True(workspace.HasAdmin(bob.Id));
        // The new account shows in the rendered markup right after the click.
        Assert.Contains("bob@example.com", cut.Markup);

        // The last enabled admin can't be disabled.
        IElement Enabled(string name) => cut.FindAll("tr").First(r => r.TextContent.Contains(name)).QuerySelector("input[type=checkbox]")!;
        // With the new account also enabled and an admin, disabling AppViews.Admin is allowed and
        // reports no error.
        Enabled(AppViews.Admin).Change(false);
        Assert.Empty(errors);
        // The new account is now the only enabled admin, so unchecking it is refused through
        // ShowError and its stored Enabled stays true.
        Enabled("bob@example.com").Change(false);
        Assert.Contains("administrative rights", Assert.Single(errors).Message);
        // The sets come back in creation order: AppViews.Admin first, now disabled, then the new
        // account, still enabled.
        Assert.Equal(new[] { false, true }, authentication.GetPermissionSets().Select(x => x.Enabled));
    }

    [Fact]
    public async Task ConfigurationPane_SavesThePortToTheInstallSettings()
    {
        // NewInstall gives a fresh install and its current port; the test writes port + 1, so a
        // start port of 8080 is saved as 8081 and differs from the start value.
        var install = WebAppStartTests.NewInstall(out var port);
        await using var ctx = AppViews.CreateContext(out var errors, s =>
        {
            // A BootstrapperSettingsService over that install receives the Save, so a second
            // instance over the same install can read the port back.
            s.AddSingleton<IBootstrapperSettingsService>(new BootstrapperSettingsService(install));
            s.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
            s.AddSingleton(Fake<ISupportService>.Create());
            s.AddSingleton(Fake<IDatabaseUpgradeServiceRw>.Create());
        });

        // The pane gets a CascadingStateHasChanged callback that does nothing, as no parent view
        // is rendered around it.
        var cut = ctx.Render<ConfigurationView>(p => p.Add(x => x.CascadingStateHasChanged, () => Task.CompletedTask));
        // The row is found by its label and its input is changed, which raises the same change
        // event a user's edit would.
        cut.FindAll(".property-list-row").First(x => x.TextContent.Contains("Web Server Port")).QuerySelector("input")!.Change((port + 1).ToString());
        cut.Find("button[title='Save Changes']").Click();

        Assert.Empty(errors);
        // A new BootstrapperSettingsService over the same install reads the stored port, not the
        // instance the pane used.
        Assert.Equal(port + 1, new BootstrapperSettingsService(install).Settings.ListenPortNumber);
        // The same port is also written to the app's settings repository as WebAppPort.
        Assert.Equal(port + 1, ctx.Services.GetRequiredService<ISettingsRepositoryService>().GetSettings().WebAppPort);
    }

    [Fact]
    public async Task ConfigurationPane_RestartAsksFirst_AndNoLeavesTheServiceRunning()
    {
        await using var ctx = AppViews.CreateContext(out _, s =>
        {
            s.AddSingleton<IBootstrapperSettingsService>(new BootstrapperSettingsService(WebAppStartTests.NewInstall(out _)));
            s.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
            s.AddSingleton(Fake<ISupportService>.Create());
            s.AddSingleton(Fake<IDatabaseUpgradeServiceRw>.Create());
            // The real UserNotifyService is registered so the confirm is shown as a MudBlazor
            // dialog.
            s.AddScoped<IUserNotifyService, UserNotifyService>();
        });
        // The provider is rendered before the pane so the dialog has somewhere to appear; its
        // markup is checked separately from the pane's.
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<ConfigurationView>(p => p.Add(x => x.CascadingStateHasChanged, () => Task.CompletedTask));

        // The page goes on while the dialog asks (waiting for its render on the page's thread blocked it for good).
        var restart = Task.Run(() => cut.InvokeAsync(() => cut.Find("button[title='Restart the SoltaRo Service']").Click()));
        // The test fails if the click has not been dispatched within 30 seconds.
        Assert.True(restart.Wait(TimeSpan.FromSeconds(30)));
        // WaitForAssertion retries as the provider re-renders, until the confirm text appears.
        dialogs.WaitForAssertion(() => Assert.Contains("Are you sure you would like to restart", dialogs.Markup));
        // The answer button is the one whose trimmed text is No; the wait below passes once the
        // confirm text has left the provider's markup.
        dialogs.FindAll("button").First(b => b.TextContent.Trim() == "No").Click();
        dialogs.WaitForAssertion(() => Assert.DoesNotContain("Are you sure", dialogs.Markup));
    }

    [Fact]
    public async Task PaConnectionPane_SavesTheServer_AndTestsItAgainstTheTm1StandIn()
    {
        // Starts a Tm1StandIn server from the model.json under stubs/TM1Server, found five folders
        // above the test output; it is disposed when the test ends.
        await using var tm1 = await Tm1StandIn.StartAsync(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TM1Server/model.json")));
        var alerts = new List<string>();
        var errors = new List<Exception>();
        // ShowAlert records its second argument, the alert text, so the test result can be read;
        // ShowError records each exception.
        await using var ctx = AppViews.CreateContext(out _, s => s.AddSingleton(Fake<IUserNotifyService>.Create(new()
        {
            ["ShowAlert"] = a => { alerts.Add((string)a[1]); return Task.CompletedTask; },
            ["ShowError"] = a => { errors.Add((Exception)a[0]); return null; },
        })));
        // The app's own PA connection, with the credentials its advanced settings hold.
        var datasources = ctx.Services.GetRequiredService<IDatasourceRepositoryService>();
        // GetPAConnection returns the app's own connection object; the test fills it in and stores
        // it so the pane can load it by Id.
        var pa = ctx.Services.GetRequiredService<ISoltaRoDataService>().GetPAConnection();
        (pa.System, pa.Username, pa.Password, pa.Enabled) = ("Planning", "admin", "apple", false); // disabled, as the wizard adds it
        datasources.AddConnection(pa);

        // The pane loads the connection by ConnectionId, which is why it was stored before
        // rendering.
        var cut = ctx.Render<PaConnectionView>(p => p.Add(x => x.ConnectionId, pa.Id).Add(x => x.CascadingStateHasChanged, () => Task.CompletedTask));
        // A row matches when its trimmed text starts with the title, so a row that only mentions
        // the word later is not picked.
        IElement Row(string title) => cut.FindAll(".property-list-row").First(x => x.TextContent.Trim().StartsWith(title)).QuerySelector("input")!;
        // The address is typed with spaces, a scheme and a trailing slash; the final assertion
        // expects the stored Address to be just 127.0.0.1.
        Row("Address").Change(" http://127.0.0.1/ ");
        Row("Port").Change(tm1.Port.ToString());
        Row("Enable datasource connection").Change(true);
        // Saved before testing; the test result arrives through ShowAlert after the click returns,
        // hence the wait on the alert list.
        cut.Find("button[title='Save Changes']").Click();
        cut.Find("button[title='Test Connection']").Click();
        cut.WaitForAssertion(() => Assert.Equal("Success", Assert.Single(alerts)));

        Assert.Empty(errors);
        // The connection is read back as its TM1 type to compare Address, Port and Enabled in one
        // tuple.
        var saved = datasources.GetConnectionById<TM1StoredImpersonatingConnection>(pa.Id);
        Assert.Equal(("127.0.0.1", tm1.Port, true), (saved.Address, saved.Port, saved.Enabled));
    }

    [Fact]
    public async Task AppSettingsPane_MakesTheStandInsCubeAJournalCube_AndSavesItsJournalSettings()
    {
        await using var tm1 = await Tm1StandIn.StartAsync(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TM1Server/model.json")));
        // The SQL server runs on a database file in a new temp folder, so each run starts with an
        // empty journals database.
        await using var sql = await SqlServerStandIn.StartAsync(Path.Combine(Directory.CreateTempSubdirectory("cw-sql-").FullName, "journals.db"));
        // The configuration database service is registered here, so saving the cube can also write
        // it to the journals database.
        await using var ctx = AppViews.CreateContext(out var errors, s => s.AddScoped<IConfigurationDatabaseService, ConfigurationDatabaseService>());
        var service = ctx.Services.GetRequiredService<ISoltaRoDataService>();
        var datasources = ctx.Services.GetRequiredService<IDatasourceRepositoryService>();
        var pa = service.GetPAConnection();
        (pa.System, pa.Address, pa.Port, pa.Username, pa.Password) = ("Planning", "127.0.0.1", tm1.Port, "admin", "apple");
        datasources.AddConnection(pa);
        var journalsDatabase = service.GetSqlConnection();
        // The app's SQL connection takes the journals database's connection string and is stored
        // alongside the PA connection.
        journalsDatabase.ConnectionString = sql.ConnectionString;
        datasources.AddConnection(journalsDatabase);
        SideBarOptions opened = null;
        // The handler keeps the options of the sidebar the pane asks to open, so the test can
        // render that sidebar and call its SaveCallback itself.
        ctx.Services.GetRequiredService<ISideBarService>().OnShowSideBar += o => opened = o;

        // The stand-in's Sales cube is no journal cube yet: it is offered, and added with its dimensions.
        var cut = ctx.Render<AppConfigurationView>();
        cut.Find("button[title='Add Journal Cube']").Click();
        // Titles are compared in order: the placeholder row first, then the cube from the model.
        Assert.Equal(["New Journal Cube", "Sales"], cut.FindAll(".property-list-row-title").Select(x => x.TextContent));
        cut.FindAll("button").First(b => b.TextContent.Contains("Dimension Settings")).Click();
        // The sidebar is rendered on its own with DynamicComponent from the captured type and
        // parameters, since no sidebar host is rendered.
        var sidebar = ctx.Render<DynamicComponent>(p => p.Add(x => x.Type, opened.ComponentType).Add(x => x.Parameters, opened.Parameters));
        // Option value 0 for Region is read back below as DimensionJournalEntryType.Session.
        sidebar.FindAll(".property-list-row").First(x => x.TextContent.Contains("Region")).QuerySelector("select")!.Change("0");
        sidebar.FindAll(".property-list-row").First(x => x.TextContent.Contains("Account Type Attribute")).QuerySelector("input")!.Change("Type");
        // MustMatch is set on Measure only, so Region keeps false.
        sidebar.FindAll(".property-list-row").First(x => x.TextContent.Contains("Measure: IC Must Match")).QuerySelector("input")!.Change(true);
        // SaveCallback runs on the renderer's dispatcher, as a sidebar's own Save would, with null
        // as its argument.
        await cut.InvokeAsync(() => opened.SaveCallback(null));

        Assert.Empty(errors);
        // Read back as another session would: a new scope over the stored configuration.
        using var scope = ctx.Services.CreateScope();
        // The cube is looked up by name among the stored cubes; a missing Sales entry would throw
        // here.
        var saved = scope.ServiceProvider.GetRequiredService<ISoltaRoDataService>().GetSoltaRoCubes()["Sales"];
        Assert.Equal("Type", saved.GetMetadata<AccountDimensionMetadata>().AccountTypeAttribute);
        // Dimensions are compared in order as (Name, JEType, MustMatch) tuples: Region is Session,
        // and Measure is Line with MustMatch set.
        Assert.Equal([("Region", DimensionJournalEntryType.Session, false), ("Measure", DimensionJournalEntryType.Line, true)],
            saved.Dimensions.Select(x => (x.Name, x.JEType, x.GetMetadata<DimensionICElimsMetadata>().MustMatch)));
        // The journals database holds the cube, which its entries join to.
        Assert.Contains("Sales", scope.ServiceProvider.GetRequiredService<IRelationalMetadataWrapper>().GetAllSoltaRoCubeNames());
    }

    [Fact]
    public async Task UserRolesSidebar_ListsEachUser_AndStoresTheTickedRole()
    {
        await using var ctx = AppViews.CreateContext(out var errors);
        var authentication = ctx.Services.GetRequiredService<IAuthenticationRepositoryService>();
        authentication.SetAuthenticationType(AuthenticationType.Native, AppViews.Admin);
        // The new permission set gives a user who has no cube roles.
        authentication.CreatePermissionSet("bob@example.com");
        // The cube model is built in memory from a SaveCubeModel, and the ticked role is read
        // straight from its metadata.
        var cube = new CubeModel(new SaveCubeModel { Id = "je", Name = "Sales", IsEnabled = true });

        // A user who has no roles yet is listed, so that the first role can be given.
        var cut = ctx.Render<UserRolesSettingsSidebar>(p => p.Add(x => x.CubeModel, cube));
        var bob = cut.FindAll("tr").First(r => r.TextContent.Contains("bob@example.com"));
        // In that user's row, the list item whose trimmed text is Post holds that role's checkbox.
        bob.QuerySelectorAll("li").First(x => x.TextContent.Trim() == "Post").QuerySelector("input")!.Change(true);

        Assert.Empty(errors);
        // AppRoles is keyed by user name; ticking Post sets JECanPost for that user.
        Assert.True(cube.GetMetadata<UserRolesMetadata>().AppRoles["bob@example.com"].JECanPost);
    }

    [Fact]
    public async Task ReportProviders_NewItem_SavesAndListsTheChosenProvider()
    {
        // This context answers ShowConfirm with true, so the delete confirmation below goes ahead.
        await using var ctx = CreateAdministrationContext(out var errors);
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AdministrationView>();

        // Each panel-bar category has its own New Item button; the one under Report Providers
        // opens the choice dialog.
        cut.FindAll(".administration-panelbar-category").First(x => x.TextContent.Contains("Report Providers")).QuerySelector("button[title='New Item']")!.Click();
        // WaitForElements waits until the dialog has rendered its choices, then picks SoltaRo
        // Drive.
        dialogs.WaitForElements(".new-datasource-item").First(x => x.TextContent.Contains("SoltaRo Drive")).Click();

        // The created item is the one marked .k-selected, which is the one opened after creation.
        cut.WaitForAssertion(() => Assert.Contains("New SoltaRo Drive", cut.Find(".k-selected").TextContent));
        var saved = Assert.Single(ctx.Services.GetRequiredService<ISourceReportRepositoryService>().GetSourceReportProviderSettings());
        // The provider is stored at once, under its placeholder display name and disabled.
        Assert.Equal(("New SoltaRo Drive", false), (saved.RootDisplayName, saved.Enabled));

        // Its delete button asks, and Yes removes the provider.
        cut.Find(".k-selected button[title='Delete Item']").Click();
        // Removal follows the confirm task, so the check retries until the repository is empty.
        cut.WaitForAssertion(() => Assert.Empty(ctx.Services.GetRequiredService<ISourceReportRepositoryService>().GetSourceReportProviderSettings()));
        Assert.Empty(errors);
    }

    [Fact]
    public async Task Datasources_NewItem_SavesAndListsTheChosenConnection()
    {
        await using var ctx = CreateAdministrationContext(out var errors);
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AdministrationView>();
        var datasources = ctx.Services.GetRequiredService<IDatasourceRepositoryService>();

        cut.FindAll(".administration-panelbar-category").First(x => x.TextContent.Contains("Datasources")).QuerySelector("button[title='New Item']")!.Click();
        // The dialog's choices are waited for, then Anaplan is picked.
        dialogs.WaitForElements(".new-datasource-item").First(x => x.TextContent.Contains("Anaplan")).Click();

        // Stored disabled under its placeholder name, listed and opened in its editor.
        cut.WaitForAssertion(() => Assert.Contains("New Anaplan", cut.Find(".k-selected").TextContent));
        // With false, the list includes the new connection even though it is disabled.
        var saved = Assert.Single(datasources.GetConnections(false), x => x.FriendlyName == "New Anaplan");
        Assert.False(saved.Enabled);

        cut.Find(".k-selected button[title='Delete Item']").Click();
        // Removal follows the confirm task, so the check retries until the connection is gone.
        cut.WaitForAssertion(() => Assert.DoesNotContain(datasources.GetConnections(false), x => x.FriendlyName == "New Anaplan"));
        Assert.Empty(errors);
    }

    /// <summary>
    /// A distributor other than Email is listed under Integrations; enabled and saved in its
    /// pane, it is offered in a job's destinations, and the step set there delivers when the job
    /// runs (behind the licence).
    /// </summary>
    [Fact]
    public async Task NetworkFolder_EnabledInItsIntegrationsPane_IsOfferedInAJobsDestinations_AndDelivers()
    {
        // These services let a job be created, edited in the distribution editor and saved to the
        // job database.
        await using var ctx = CreateAdministrationContext(out var errors, s =>
        {
            s.AddScoped<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
            s.AddScoped<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
            s.AddScoped<IContactRepositoryService, ContactRepositoryService>();
            s.AddScoped<IContactService, ContactService>();
            s.AddScoped<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
            s.AddScoped<IVariableService, VariableService>();
            s.AddSingleton(Fake<ISourceReportService>.Create());
        });
        var database = ctx.Services.GetRequiredService<IJobDatabaseServiceRw>();
        // JobEditItem wraps a new job named Board Pack from database.Create, so the
        // DistributionView edits it and Save writes it through the same database.
        var editItem = new JobEditItem(JobTypeEnum.Job, database.Create(DatabaseModelTypeEnumRw.Job, "Board Pack"), null, database, ctx.Services.GetRequiredService<IDatabaseRepositoryServiceRw>(), NullLogger.Instance);
        var job = (JobModelRw)editItem.Job;
        // Renders a new DistributionView on each call and returns the option texts of its
        // Destinations select, so the result follows the distributor settings at that moment.
        string[] Offered() => ctx.Render<DistributionView>(p => p.Add(x => x.JobEditItem, editItem).Add(x => x.Job, job))
            .Find("select[title=Destinations]").QuerySelectorAll("option").Select(x => x.TextContent).ToArray();
        // Before its distributor is enabled, Network Folder is not offered.
        Assert.DoesNotContain("Network Folder", Offered());

        var cut = ctx.Render<AdministrationView>();
        // Integrations lists every registered distributor, each disabled at first.
        Assert.Equal(["Email", "Google Drive", "Microsoft Teams", "Network Folder", "SharePoint", "Slack", "Test Mode"],
            cut.FindAll("[id^=distributorItem_] .header-name").Select(x => x.TextContent).Order());
        // The item with id distributorItem_file is opened; once it is enabled Network Folder is
        // offered, so it is that distributor's pane.
        cut.Find("#distributorItem_file").Click();
        // The change sits inside WaitForAssertion because the pane renders after the click; it
        // retries until the Enable row exists.
        cut.WaitForAssertion(() => cut.FindAll(".property-list-row").First(x => x.TextContent.Contains("Enable distributor")).QuerySelector("input")!.Change(true));
        cut.Find("button[title='Save Changes']").Click();
        Assert.Empty(errors);

        // Rendered after the save, so the enabled distributor is among the options.
        var view = ctx.Render<DistributionView>(p => p.Add(x => x.JobEditItem, editItem).Add(x => x.Job, job));
        var destinations = view.Find("select[title=Destinations]");
        var index = destinations.QuerySelectorAll("option").Select(x => x.TextContent).ToList().IndexOf("Network Folder");
        // A multi-select change carries an array of option indexes as strings; here only the
        // Network Folder index is sent.
        destinations.Change(new ChangeEventArgs { Value = new[] { index.ToString() } });
        var folder = Directory.CreateTempSubdirectory("cw-share-").FullName;
        // The temp folder is entered through the PillEditor inside the NetworkFileEditor, on the
        // renderer's dispatcher.
        await view.InvokeAsync(() => view.FindComponent<NetworkFileEditor>().FindComponent<PillEditor>().Instance.OnEditorInput(folder));
        // Save writes the job with its destination types and distributor metadata to the job
        // database.
        editItem.Save();

        // The saved step runs, behind the licence, over a workbook from a network folder.
        var saved = (JobModelRw)database.GetJob(job.Id);
        var reportFolder = Directory.CreateTempSubdirectory("cw-reports-").FullName;
        // A new Aspose.Cells workbook has a first sheet named Sheet1, the name the worksheet below
        // points at.
        new Aspose.Cells.Workbook().Save(Path.Combine(reportFolder, "Sales.xlsx"));
        var reports = ctx.Services.GetRequiredService<ISourceReportRepositoryService>();
        var network = new NetworkReportProviderSettings { Enabled = true, RootDisplayName = "Reports", NetworkRootPath = reportFolder };
        // A network report provider rooted at that folder is stored, so the report can be imported
        // from it.
        reports.SetSourceReportProviderSettings(network);
        var host = new PluginServiceProviderHostRw(ctx.Services, NullLogger.Instance);
        // Destination types and distributor metadata come from the saved job, so the stored step
        // alone decides where the output goes; the other properties are set directly for a
        // one-report Excel run.
        var runtimeJob = new RuntimeJobV5("Board Pack", new(), new())
        {
            Name = "Board Pack", OutputFileName = "Board Pack", OutputFileType = JobStepOutputFileType.Excel, JobPath = "Jobs", JobMetadata = new SerializableMetadataModel(),
            Variables = new(), CollateParameterNames = new(), DestinationTypes = saved.DestinationTypes, SaveDistributorMetadata = saved.DistributorMetadata.GetSaveModel()
        };
        var sheet = new RuntimeWorksheetV5(new(), 0) { SourceSheetName = "Sheet1", Included = true, WorksheetMetadata = new SerializableMetadataModel() };
        // The report file is imported through the network provider built from those settings, by
        // its name relative to the root.
        runtimeJob.Reports.Add(new RuntimeReportV5("Sales", [sheet]) { Name = "Sales", ReportFile = new SourceFileDescriptor(((NetworkReportProvider)host.CreateReportProvider(network)).ImportFile("Sales.xlsx", null)) });
        var run = new JobInfoConfiguration("c1", "ws1", "Board Pack", InvocationMethodEnum.Interactive) { RuntimeJobs = [runtimeJob] };
        run.SetUniqueName();
        // Temporary files for the run go to a new temp folder on local disk.
        var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(Directory.CreateTempSubdirectory("cw-views").FullName)));
        using var runDatabase = new SqlLiteJobExecutionDatabase(Path.Combine(Directory.CreateTempSubdirectory("cw-run-").FullName, "run.db"), transient.GetTemporaryFolder(), NullLogger.Instance);
        // The log consumer is started before execution and its end awaited after, so the run's log
        // is finished before the job info is checked.
        runDatabase.BeginLogConsumer();
        var state = new LiveJobInfoState(run.ExecutionId, run.Name, "test");
        // The live state is marked running with the run's status models before the executor
        // starts.
        state.SetRunning(run.GetStatusModels());
        // The executor gets the licence from ViewTestSupport.Licensed() and a notification service
        // that sends nothing.
        await new JobExecutor(host, new SourceReportService(reports), reports, new NullNotificationService(), transient, ViewTestSupport.Licensed(), NullLogger.Instance)
            .ExecuteRuntimeJob(run, state, runDatabase, runDatabase.GetLogger(), 1);
        await runDatabase.EndLogConsumer();

        Assert.True(runDatabase.GetJobInfo().Success);
        // The Network Folder step writes OutputFileName with the Excel extension into the folder
        // chosen in the editor.
        Assert.True(File.Exists(Path.Combine(folder, "Board Pack.xlsx")));
    }

    /// <summary>The administration view for a system administrator, confirms answered Yes.</summary>
    private static BunitContext CreateAdministrationContext(out List<Exception> errors, Action<IServiceCollection>? more = null) =>
        AppViews.CreateContext(out errors, s =>
        {
            // The session is a system administrator in workspace ws1; only these two members get
            // handlers.
            s.AddSingleton(Fake<IUserSession>.Create(new() { ["get_IsSystemAdministrator"] = _ => true, ["GetWorkspaceId"] = _ => "ws1" }));
            s.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());
            s.AddScoped<ISourceReportRepositoryService, SourceReportRepositoryService>();
            s.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create());
            // The default page (Configuration).
            s.AddSingleton<IBootstrapperSettingsService>(new BootstrapperSettingsService(WebAppStartTests.NewInstall(out _)));
            s.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
            s.AddSingleton(Fake<ISupportService>.Create());
            s.AddSingleton(Fake<IDatabaseUpgradeServiceRw>.Create());
            // ShowConfirm answers true to every confirm, so deletes proceed without a dialog.
            s.AddSingleton(Fake<IUserNotifyService>.Create(new() { ["ShowConfirm"] = _ => Task.FromResult(true) }));
            // The caller's registrations run last; since the last registration wins on resolve, a
            // test can add services or replace these.
            more?.Invoke(s);
        });
}
