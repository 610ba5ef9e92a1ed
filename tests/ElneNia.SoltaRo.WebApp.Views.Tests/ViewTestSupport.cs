using System.Reflection;
using AlmeFen.Client.Mocks;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// A bUnit context with the services the views share (MudBlazor, notify, side bar) and a file
/// repository in a fresh folder.
/// </summary>
internal static class ViewTestSupport
{
    /// <summary>
    /// The app's assemblies, loaded before any test: the known-types binder that test classes build
    /// side by side then knows every type, whichever of them builds it last (one built before a
    /// plugin was loaded replaced another class's binder mid-test).
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LoadAppAssemblies()
    {
        foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "ElneNia.SoltaRo.*.dll"))
            Assembly.Load(AssemblyName.GetAssemblyName(dll));
    }

    public static BunitContext CreateContext()
    {
        // A busy machine (CI runs the test projects side by side) can take longer than bUnit's 1 s wait.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(30);
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddScoped<IUserNotifyService, UserNotifyService>();
        ctx.Services.AddScoped<ISideBarService, SideBarService>();
        ctx.Services.AddSingleton<IWorkspaceLocator, Workspace>();
        ctx.Services.AddSingleton<IAuditService, NullAuditService>();
        var folder = Path.Combine(Path.GetTempPath(), "cw-views-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        ctx.Services.AddSingleton<IRepositoryStorageService>(new FileRepositoryStorageService(new RepoPathService(folder), new NullRepositoryCacheService()));
        return ctx;
    }

    /// <summary>
    /// Job runs begin behind the licence: a test that runs a job hands the runner this provider,
    /// whose licence the 025 mocks activate through the licensing service.
    /// </summary>
    public static IServerLicenseProvider Licensed()
    {
        var mocks = new MockLicenseServices();
        mocks.Initialize();
        mocks.TestValidPerpetualLicense();
        return Fake<IServerLicenseProvider>.Create(new()
        {
            ["GetLicensingService"] = _ => mocks.LicensingService,
            ["GetLicense"] = _ => new CWServerLicense(mocks.LicensingService.License)
        });
    }

    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }
}

/// <summary>
/// An interface whose members answer from the given functions by member name, and with default
/// values otherwise; for the services around a view that the test does not follow.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object[], object>> _answers = new();

    public static T Create(Dictionary<string, Func<object[], object>> answers = null)
    {
        var proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._answers = answers ?? new();
        return proxy;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        if (_answers.TryGetValue(targetMethod.Name, out var answer))
            return answer(args);
        var type = targetMethod.ReturnType;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
