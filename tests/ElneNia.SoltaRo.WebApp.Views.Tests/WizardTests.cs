using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.Services;
using ElneNia.SoltaRo.WebApp.Services.Authentication;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.SoltaRo.WebApp.Services.Authentication.NativeSecurity;
using ElneNia.SoltaRo.WebApp.UI.ConfigWizard;
using ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;
using ElneNia.SoltaRo.WebApp.UI.Pages;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Reflection;
using System.Security.Claims;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The on-prem config wizard, step by step, with the app's repository services on a fresh
/// repository folder.
/// </summary>
public class WizardTests
{
    [Fact]
    public async Task WizardSetsUpAFreshInstall_ThenTheLayoutShowsTheLogon()
    {
        await using var ctx = AppViews.CreateContext(out var errors);
        var cut = ctx.Render<WizardBody>();
        Assert.Contains("Welcome to SoltaRo", cut.Markup);
        AppViews.Click(cut, "Get Started");

        // No licence: the key is refused (no key ships), and the step can only be skipped.
        Assert.Contains("Activate a license to proceed", cut.Markup);
        cut.Find(".field-div input").Change("AAAA-BBBB-CCCC");
        AppViews.Click(cut, "Activate...");
        Assert.Contains("Error activating license", Assert.Single(errors).Message);
        Assert.False(ctx.Services.GetRequiredService<IServerLicenseProvider>().GetLicensingService().License.AllowAccess);
        AppViews.Click(cut, "Skip");

        // Planning Analytics: a tile whose plugin names an icon class list shows that icon, not an image.
        Assert.Equal("fa far fa-database", cut.FindAll(".new-item").First(x => x.TextContent.Contains("Sql Server Provider")).QuerySelector("i")?.ClassName);
        // The chosen connection type is stored, disabled, to be completed later.
        cut.FindAll(".new-item").First(x => x.TextContent.Contains("Planning Analytics")).Click();
        AppViews.Click(cut, "Next");
        var datasources = ctx.Services.GetRequiredService<IDatasourceRepositoryService>();
        var pa = Assert.Single(datasources.GetConnections(false), x => x.FriendlyName.StartsWith("New "));
        Assert.False(pa.Enabled);
        // No one is signed in: the steps store into the install's one workspace.
        Assert.True(ctx.Services.GetRequiredService<IRepositoryStorageService>().ItemExists($"Segments/Default/Datasources/{pa.Id}/connection.json"));

        // SQL Server: the app's own SQL connection is made and shown for editing.
        Assert.Contains("SQL Server", cut.Find(".wizard-title").TextContent);
        Assert.Single(datasources.GetConnections<SqlNativeStoredConnection>(true));
        Assert.Contains("Server=localhost", cut.Markup);
        // A typed connection string is stored by Next and shown again on the way back.
        cut.Find("textarea").Change("Server=127.0.0.1,9533;Database=SoltaRo");
        AppViews.Click(cut, "Next");
        AppViews.Click(cut, "Back");
        Assert.Contains("Server=127.0.0.1,9533;Database=SoltaRo", cut.Markup);
        AppViews.Click(cut, "Next");

        // Administrator: a bad address keeps the step; a good one becomes the native admin.
        cut.Find(".field-div input").Change("not-an-address");
        AppViews.Click(cut, "Next");
        Assert.Equal(2, errors.Count);
        cut.Find(".field-div input").Change(AppViews.Admin);
        AppViews.Click(cut, "Next");
        var authentication = ctx.Services.GetRequiredService<IAuthenticationRepositoryService>();
        Assert.Equal(AuthenticationType.Native, authentication.GetAuthenticationType());
        Assert.True(Assert.Single(authentication.GetPermissionSets()).IsAdmin);
        Assert.True(Assert.Single(ctx.Services.GetRequiredService<IWorkspaceRepositoryService>().GetAllWorkspaceSettings()).HasAdmin(AppViews.Admin));

        AppViews.Click(cut, "Login");
        Assert.False(ctx.Services.GetRequiredService<ISettingsRepositoryService>().GetSettings().InWizard);
        Assert.Equal(2, errors.Count);

        // Reloaded, the layout leaves the wizard and shows the native logon.
        var layout = ctx.Render<MainLayout>();
        Assert.Empty(layout.FindAll(".wizard-ui"));
        Assert.NotNull(layout.FindComponent<NativeLogonView>());
    }
}

/// <summary>
/// A bUnit context with the services the on-prem start registers for the wizard, logon and
/// administration views: the repository services on a fresh folder, the licence provider, the
/// native identity with the app's user store and its authentication state provider.
/// </summary>
internal static class AppViews
{
    public const string Admin = "ann@example.com";

    // The start registers the plugins (and their serializable types) once per process.
    private static readonly Lazy<object?> Plugins = new(() =>
        typeof(Program).GetMethod("InitializePlugins", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));

    public static BunitContext CreateContext(out List<Exception> errors, Action<IServiceCollection>? more = null)
    {
        var ctx = ViewTestSupport.CreateContext();
        var s = ctx.Services;
        var folder = Directory.CreateTempSubdirectory("cw-app-").FullName;
        var shown = errors = new List<Exception>();
        s.AddSingleton(Fake<IUserNotifyService>.Create(new() { ["ShowError"] = a => { shown.Add((Exception)a[0]); return null; } }));
        s.AddSingleton<ILogger>(NullLogger.Instance);
        s.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        s.AddSingleton<IRepoPathService>(new RepoPathService(folder));
        s.AddSingleton<IRepositoryStorageService>(new FileRepositoryStorageService(new RepoPathService(folder), new NullRepositoryCacheService()));
        s.AddSingleton(Fake<ICustomerEventService>.Create());
        s.AddScoped<IUserSession, SingleTenantUserSession>();
        s.AddScoped(p => Fake<IWorkspaceLocator>.Create(new() { ["GetWorkspaceId"] = _ => p.GetRequiredService<IUserSession>().GetWorkspaceId() }));
        Blazored.SessionStorage.ServiceCollectionExtensions.AddBlazoredSessionStorage(s);
        s.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
        s.AddSingleton<IRepositoryBackupService, RepositoryBackupService>();
        s.AddSingleton<IAuthenticationRepositoryService, AuthenticationRepositoryService>();
        s.AddSingleton<ISettingsRepositoryService, SettingsRepositoryService>();
        s.AddSingleton<IWorkspaceRepositoryService, WorkspaceRepositoryService>();
        s.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        s.AddSingleton<IMachineHashServiceFactory, MachineHashServiceFactoryWithRepository>();
        s.AddSingleton<ILicenseStorageServiceFactory, LicenseStorageServiceFactoryWithRepository>();
        s.AddSingleton<IServerLicenseProvider, OnPremServerLicenseProvider>();
        s.AddSingleton(Fake<IOffice365ServiceFactory>.Create());
        s.AddSingleton<IOLAPServerService, TM1ServerService>();
        s.AddScoped<IDatasourceRepositoryService, DatasourceRepositoryService>();
        s.AddScoped<IDatabaseRepositoryService, DatabaseRepositoryService>();
        s.AddScoped<IRelationalServerService, SqlServerService>();
        s.AddScoped<IRelationalMetadataWrapper, SqlServerMetadataWrapper>();
        s.AddScoped<ISoltaRoDataService, SoltaRoDataService>();
        s.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();

        // As the on-prem start: the native identity over the app's user store.
        s.AddIdentityCore<IApplicationUser>().AddSignInManager().AddDefaultTokenProviders().AddUserStore<CustomUserStore>();
        s.AddAuthentication();
        s.AddDataProtection();
        ctx.AddAuthorization();
        s.AddScoped<AuthenticationStateProvider, CustomAuthenticationStateProvider>();
        s.AddScoped<IAuthenticationService, AuthenticationService>();
        Blazored.LocalStorage.ServiceCollectionExtensions.AddBlazoredLocalStorage(s);

        more?.Invoke(s);
        Plugin.Common.Utils.Globals.ApplicationMode = Plugin.Common.Utils.ApplicationModeEnum.OnPrem;
        // A fresh install as the start leaves it: the default workspace, the plugins registered.
        ctx.Services.GetRequiredService<IWorkspaceRepositoryService>().UpgradeWorkspaces();
        _ = Plugins.Value;
        ((IHostEnvironmentAuthenticationStateProvider)ctx.Services.GetRequiredService<AuthenticationStateProvider>())
            .SetAuthenticationState(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()))));
        return ctx;
    }

    public static void Click<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text)).Click();
}
