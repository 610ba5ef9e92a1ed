/*
 * Renders AddressBookView with bUnit over the app's real contact and datasource repositories. Both
 * repositories use a file store in a new temporary folder, and audit, events, licensing and
 * authentication are replaced by null or Fake objects. Each test sets up contacts through
 * ContactService, drives the view and its MudBlazor dialogs by CSS selectors and button text, and
 * then checks what the store holds. The access-rule tests also call StartAdaptive, which starts
 * AdaptiveStandIn on a model file and registers an AdaptiveServiceProvider over a stored
 * connection to it. That provider's metadata shows which dimension members a rule leaves visible.
 */
using AdaptiveApi;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.WebApp.UI.AddressBook;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The address book's own jobs, rendered with the app's contact store on a fresh folder.
/// </summary>
public class AddressBookTests
{
    [Fact]
    public async Task ContributorEmailAndFlags_AreSaved_AndMakeTheContactAContributor()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out _);
        contacts.Create("Ann");

        var cut = ctx.Render<AddressBookView>();
        // No save button is clicked. Changing the email field and the contributor checkbox writes
        // to the store, which the assertions read directly.
        cut.Find(".recipients-email-editor input").Change("ann@example.com");
        cut.Find(".recipients-contributor-editor").Change(true);

        var stored = ctx.Services.GetRequiredService<IContactRepositoryService>();
        // The contact shows up among the contribution contacts once it is flagged, and setting
        // that flag leaves IsApprover false.
        Assert.Equal("ann@example.com", Assert.Single(stored.GetContributionContacts()).Email);
        Assert.False(Assert.Single(stored.GetContacts()).DataCollectionContact.IsApprover);
    }

    [Fact]
    public async Task Export_ThenImport_BringsBackADeletedContact()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out _);
        var ann = contacts.GetContact(contacts.Create("Ann"));
        ann.SetTags(["VIP", "Board"]);
        contacts.SaveContact(ann);
        // The view saves its export through the fileExporter.js module. Setting up the save call
        // records its arguments, and the third of them holds the xlsx bytes.
        var exporter = ctx.JSInterop.SetupModule("./_content/ElneNia.SoltaRo.Web.Common/fileExporter.js");
        exporter.SetupVoid("save", _ => true);

        var cut = ctx.Render<AddressBookView>();
        cut.FindAll("button").First(b => b.TextContent.Contains("Export...")).Click();
        var xlsx = (byte[])exporter.Invocations["save"].Single().Arguments[2]!;
        // The contact is deleted before the import, so the import has to recreate it, with its
        // name and both tags in their original order.
        contacts.DeleteContact(ann.Id);
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(xlsx, "contacts.xlsx"));

        var back = Assert.Single(contacts.GetContacts());
        Assert.Equal("Ann", back.Name);
        Assert.Equal(["VIP", "Board"], back.GetTags());
        // The tree refreshes after the upload, so its text is checked with WaitForAssertion.
        cut.WaitForAssertion(() => Assert.Contains("Ann", cut.Find(".recipients-tree").TextContent));
    }

    [Fact]
    public async Task AccessRuleDelete_AfterTheConfirm_RemovesTheRule()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out var datasources);
        // The server is returned in a tuple and then bound to its own await using variable, so it
        // is disposed at the end of the test.
        var (server, _) = await StartAdaptive(ctx, datasources, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.xml")));
        await using var standIn = server;
        var ann = contacts.GetContact(contacts.Create("Ann"));
        // The contact gets two rules, one on Region and one on Levels, so that deleting one can be
        // checked against the one that remains.
        ann.GetMetadata<ContactAdaptiveMetadata>().AccessRules = [new SaveAdaptiveAccessRule { Dimension = "Region" }, new SaveAdaptiveAccessRule { Dimension = "Levels" }];
        contacts.SaveContact(ann);

        // The dialog provider has to be rendered before the view, because the confirmation opened
        // by the trash button appears in its markup.
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        cut.FindAll(".property-list-row").First(r => r.TextContent.Contains("Region")).QuerySelector("button:has(.fa-trash)")!.Click();
        dialogs.WaitForElements("button").First(b => b.TextContent.Contains("Yes", StringComparison.OrdinalIgnoreCase)).Click();

        var rule = Assert.Single(contacts.GetContact(ann.Id).GetMetadata<ContactAdaptiveMetadata>().AccessRules);
        Assert.Equal("Levels", rule.Dimension);
    }

    [Fact]
    public async Task AttributeAccessRule_OpenedAndConfirmed_KeepsItsAttributeValue()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out var datasources);
        // The model's empty attributes element is replaced by a Zone attribute holding the value
        // 71, so the Region rule can refer to them.
        var (server, adaptive) = await StartAdaptive(ctx, datasources, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.xml")).Replace("<attributes seqNo=\"1\" />",
            "<attributes seqNo=\"1\"><attribute id=\"70\" name=\"Zone\" type=\"dimension\" dimension-id=\"50\"><attributeValue id=\"71\" name=\"Coast\" /></attribute></attributes>"));
        await using var standIn = server;
        // The rule stores Zone by the internal id that the provider reports in its metadata, not
        // by the id in the XML.
        var zone = (await adaptive.GetAdaptiveMetadata()).GetDimension("Zone").InternalId;
        var ann = contacts.GetContact(contacts.Create("Ann"));
        ann.GetMetadata<ContactAdaptiveMetadata>().AccessRules = [new SaveAdaptiveAccessRule { Dimension = "Region", AccessType = AccessTypeEnum.Attribute, AttributeDimension = zone, AttributeElement = 71 }];
        contacts.SaveContact(ann);

        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        // The contact has a single rule, so the only pencil button opens that rule's editor.
        cut.Find("button:has(.fa-pencil)").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Zone", dialogs.Markup));
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Ok")).Click();

        var rule = Assert.Single(contacts.GetContact(ann.Id).GetMetadata<ContactAdaptiveMetadata>().AccessRules);
        // Confirming the dialog unchanged must keep both the attribute dimension and its element
        // 71, now stored as a long.
        Assert.Equal((zone, 71L), (rule.AttributeDimension, rule.AttributeElement));
    }

    [Fact]
    public async Task TreeAccessRule_SelectNone_LeavesNoInheritedAccess()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out var datasources);
        var (server, _) = await StartAdaptive(ctx, datasources, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.xml")));
        await using var standIn = server;
        var ann = contacts.GetContact(contacts.Create("Ann"));
        // A manual rule selects element 10 together with its children.
        ann.GetMetadata<ContactAdaptiveMetadata>().AccessRules = [new SaveAdaptiveAccessRule { Dimension = "Levels", AccessType = AccessTypeEnum.Manual, ElementAndChildrenSelection = [10] }];
        contacts.SaveContact(ann);

        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        cut.Find("button:has(.fa-pencil)").Click();
        dialogs.WaitForElement(".accessrules-tree .k-treeview-toggle").Click();
        // After a node is expanded, the tree shows the implicit access icon. Select None from the
        // search menu clears the selection, and the icon must disappear.
        Assert.Contains("ImplicitAccess.svg\" title", dialogs.Find(".accessrules-tree").InnerHtml);
        dialogs.Find(".tree-search button").Click();
        dialogs.FindAll(".k-context-menu li").First(x => x.TextContent.Contains("Select None")).Click();

        Assert.DoesNotContain("ImplicitAccess.svg\" title", dialogs.Find(".accessrules-tree").InnerHtml);
    }

    [Fact]
    public async Task ContactDelete_AfterTheConfirm_RemovesItAndSelectsTheNext()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out _);
        contacts.Create("Ann");
        contacts.Create("Bob");

        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        // The contacts are in creation order, so the one deleted here is the first; once it is
        // gone, the view selects the next one.
        cut.Find("button[title='Delete Contact']").Click();
        dialogs.WaitForElements("button").First(b => b.TextContent.Contains("Yes", StringComparison.OrdinalIgnoreCase)).Click();

        cut.WaitForAssertion(() => Assert.DoesNotContain("Ann", cut.Find(".recipients-tree").TextContent));
        Assert.Equal(["Bob"], contacts.GetContacts().Select(x => x.Name));
        Assert.Equal("Bob", cut.Instance.SelectedContact.Name);
    }

    [Fact]
    public async Task AccessRule_AddedAndSetToASelection_LimitsTheMembersTheContactSees()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var contacts = AddAddressBook(ctx, out var datasources);
        var (server, adaptive) = await StartAdaptive(ctx, datasources, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.xml")));
        await using var standIn = server;
        var ann = contacts.Create("Ann");

        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        // A rule is added on Region and then edited. The first radio button and the first tree
        // checkbox are set, and the assertions show that this limits Region to East.
        cut.Find("button[title='Add an Access Rule']").Click();
        dialogs.WaitForElement("select.select-item-dialog-value").Change("Region");
        // The OK click runs inside InvokeAsync, so its handler completes on the renderer's
        // dispatcher before the view is searched again.
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "OK").Click());
        cut.WaitForElement("button:has(.fa-pencil)").Click();
        dialogs.WaitForElement("input[type=radio]").Change(true);
        dialogs.WaitForElement(".accessrules-tree input[type=checkbox]").Change(true);
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Ok")).Click();

        var rules = contacts.GetContact(ann).GetMetadata<ContactAdaptiveMetadata>().AccessRules;
        // GetAdaptiveMetadata applies the stored rules to the members. Only East stays visible,
        // and the view sums the rule up as one entry.
        Assert.Equal(["East"], (await adaptive.GetAdaptiveMetadata(rules)).GetDimension("Region").GetVisibleItems().Select(x => x.Name));
        cut.WaitForAssertion(() => Assert.Contains("1 Entries: East", cut.Markup));
    }


    [Fact]
    public async Task ContactDeletedElsewhere_IsNoLongerSelected_SoAnEditDoesNotStoreItAgain()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // The Fake answers by member name. add_OnInvokeEvent is the event's add accessor, so
        // subscribers collect in handler, and InvokeEvent calls them synchronously with its two
        // strings.
        Action<string, string> handler = null;
        // The app's event service hands each contact change back to every open address book.
        var events = Fake<ICustomerEventService>.Create(new()
        {
            ["add_OnInvokeEvent"] = a => handler += (Action<string, string>)a[0],
            ["InvokeEvent"] = a => { handler?.Invoke((string)a[0], (string)a[1]); return Task.CompletedTask; },
        });
        var contacts = AddAddressBook(ctx, out _, events);
        var ann = contacts.Create("Ann");
        contacts.Create("Bob");

        var cut = ctx.Render<AddressBookView>();
        // Deleting through the service raises the event that the open view receives. The email
        // edit that follows must change only the remaining contact and must not write the deleted
        // one back.
        contacts.DeleteContact(ann);
        cut.Find(".recipients-email-editor input").Change("bob@example.com");

        Assert.Equal(["Bob"], contacts.GetContacts().Select(x => x.Name));
        Assert.Equal("bob@example.com", contacts.GetContacts().Single().GetEmail());
    }

    /// <summary>The Adaptive stand-in on the given model, as the datasource the access rules read.</summary>
    private static async Task<(AdaptiveStandIn, AdaptiveServiceProvider)> StartAdaptive(BunitContext ctx, DatasourceRepositoryService datasources, string modelXml)
    {
        // Every call writes the model to a new temporary folder and starts AdaptiveStandIn from
        // that file path.
        var model = Path.Combine(Directory.CreateTempSubdirectory("cw-adaptive").FullName, "model.xml");
        File.WriteAllText(model, modelXml);
        var server = await AdaptiveStandIn.StartAsync(model);
        KnownTypesBinder.Initialize(NullLogger.Instance);
        var connection = new AdaptiveStoredConnection { Id = "1", FriendlyName = "Adaptive", Enabled = true, Username = "planner@example.com", Password = "secret" };
        // The connection finds the server through its ApiAddress metadata property, set to the
        // server's base address.
        connection.SetMetadataProperty("ApiAddress", server.BaseAddress.ToString());
        datasources.AddConnection(connection);
        var adaptive = new AdaptiveServiceProvider(datasources, Fake<ISettingsRepositoryService>.Create(), NullHarLoggingFactory.Instance, NullLogger.Instance);
        // This Fake returns the provider for every GetPluginServiceProvider call. It is registered
        // after AddAddressBook's empty host Fake, and the container resolves the later
        // registration.
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["GetPluginServiceProvider"] = _ => adaptive }));
        return (server, adaptive);
    }

    /// <summary>The services the address book view injects, around the app's own contact store.</summary>
    private static ContactService AddAddressBook(BunitContext ctx, out DatasourceRepositoryService datasources, ICustomerEventService events = null)
    {
        // Every view gets its own temporary folder, so tests never share stored contacts or
        // connections.
        var storage = new FileRepositoryStorageService(new RepoPathService(Directory.CreateTempSubdirectory("cw-ab").FullName), new NullRepositoryCacheService());
        var workspace = new OnPremStaticWorkspaceLocator("ws1");
        // Without an events argument, the null event service is used and contact changes reach no
        // open view.
        var contacts = new ContactRepositoryService(workspace, storage, new NullAuditService(), events ?? new NullCustomerEventService());
        var service = new ContactService(contacts);
        datasources = new DatasourceRepositoryService(workspace, storage, new NullAuditService());
        ctx.Services.AddLogging();
        ctx.Services.AddSingleton<IContactRepositoryService>(contacts);
        ctx.Services.AddSingleton<IContactService>(service);
        ctx.Services.AddSingleton<IDatasourceRepositoryService>(datasources);
        // DistributorRepositoryService is built by the container from the services registered
        // above.
        ctx.Services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        ctx.Services.AddSingleton<IAuditCustomerUserSessionActivityService, NullAuditCustomerUserSessionActivityService>();
        ctx.Services.AddSingleton(Fake<IContributionAuthenticationService>.Create());
        ctx.Services.AddSingleton(Fake<IServerLicenseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IAuthenticationRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create());
        return service;
    }
}
