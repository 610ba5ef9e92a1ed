using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Starts the web app as a user would, with a fresh install folder, and reads its first page.
/// </summary>
public class WebAppStartTests
{
    [Fact]
    public async Task FreshInstallServesTheConfigWizard()
    {
        var install = NewInstall(out var port);
        using var process = StartApp(install);
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string page = "";
            for (var i = 0; i < 60 && !process.HasExited; i++)
            {
                try
                {
                    page = await client.GetStringAsync($"http://127.0.0.1:{port}/");
                    break;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(1000);
                }
            }

            Assert.Contains("wizard-ui", page);
        }
        finally
        {
            process.Kill(true);
        }
    }

    [Fact]
    public void TheStartsSerializerKnowsTheV4UpgradesSavedValues()
    {
        // The app's own assemblies loaded afresh, as a started program has them when it sets up
        // the serializer; a restored v4 backup's variable is stored through it.
        var app = new FreshLoad(AppContext.BaseDirectory);
        Type Load(Type type) => app.LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName!)!;
        Load(typeof(Program)).GetMethod("InitializePlugins", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

        var settings = (JsonSerializerSettings)Load(typeof(KnownTypesBinder)).GetProperty(nameof(KnownTypesBinder.JsonSettings))!.GetValue(null)!;
        settings.SerializationBinder!.BindToName(Load(typeof(SaveVariableValueModel)), out _, out var name);
        Assert.Equal("SaveVariableValueModel", name);
    }

    [Theory]
    [InlineData(ApplicationModeEnum.CloudMultiTenantWebApp, new[] { typeof(UI.Pages.AppBody), typeof(UI.Pages.CloudAuthorizedAppBody), typeof(UI.JobEditor.JobTreeContextMenu),
        typeof(UI.Monitor.ActivityRunningView), typeof(UI.Monitor.RuntimeJobHistoryView), typeof(UI.JobEditor.Test.EmailPreview), typeof(UI.DataCollection.DesignMode.ProjectDesignView),
        typeof(UI.DataCollection.DesignMode.ProjectFormsView), typeof(UI.DataCollection.RunMode.ProjectDashboardView), typeof(UI.DataCollection.WebInput.ContributionView),
        typeof(UI.Administration.Panes.SystemSettings.AuditLogViewer), typeof(UI.Administration.Panes.SystemSettings.AuthenticationView),
        typeof(UI.Administration.Panes.SystemSettings.UpgradesView), typeof(UI.Administration.Panes.SystemSettings.AppConfigurationView) })]
    [InlineData(ApplicationModeEnum.CloudMultiTenantJobApp, new[] { typeof(UI.Pages.JobRigAppBody), typeof(UI.Monitor.JobRigActivityRunningView), typeof(UI.Administration.LoadBalancerAdministrationView),
        typeof(UI.Administration.Panes.SystemSettings.LoadBalancerConfigurationView), typeof(UI.Administration.Panes.SystemSettings.UpgradesView),
        typeof(UI.Administration.Panes.SystemSettings.LoadBalancerMonitorView) })]
    public void CloudModes_TheServicesTheirPagesInjectAreRegistered(ApplicationModeEnum mode, Type[] components)
    {
        // The cloud modes need Azure; their start is followed as far as the host's service validation,
        // which follows every registration's constructors (the Azure clients, made by factories, stay unresolved).
        var builder = (IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [Array.Empty<string>(), mode])!;
        using var host = builder.UseDefaultServiceProvider(o => o.ValidateOnBuild = o.ValidateScopes = true).Build();
        var registered = host.Services.GetRequiredService<IServiceProviderIsService>();
        var views = mode == ApplicationModeEnum.CloudMultiTenantWebApp ? components.Concat(UI.Pages.AppBody.Tabs.Select(t => t.View!)) : components;
        var missing = views.SelectMany(v => Injected(v).Where(t => !registered.IsService(t)).Select(t => $"{v.Name}: {t.Name}"));
        Assert.False(missing.Any(), "Not registered: " + string.Join(", ", missing.Distinct()));
    }

    /// <summary>
    /// A request whose handler throws still fails: the scoped logging middleware logs the error
    /// and lets it through to the app's error handling, which answers with an error status.
    /// </summary>
    [Fact]
    public async Task ScopedLogging_LetsAHandlersExceptionThrough()
    {
        var middleware = new Services.Logging.ScopedLoggingMiddleware(_ => throw new InvalidOperationException("handler failed"),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<Services.Logging.ScopedLoggingMiddleware>.Instance);

        await Assert.ThrowsAsync<InvalidOperationException>(() => middleware.Invoke(new Microsoft.AspNetCore.Http.DefaultHttpContext(),
            Fake<BusinessLayer.AppServices.Authentication.User.IUserSession>.Create()));
    }

    private static IEnumerable<Type> Injected(Type component) => component == typeof(object) ? [] :
        component.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(p => p.IsDefined(typeof(Microsoft.AspNetCore.Components.InjectAttribute))).Select(p => p.PropertyType).Concat(Injected(component.BaseType!));

    private class FreshLoad(string folder) : AssemblyLoadContext("fresh start")
    {
        protected override Assembly? Load(AssemblyName name)
        {
            var path = Path.Combine(folder, name.Name + ".dll");
            return name.Name!.Contains("SoltaRo", StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    /// <summary>
    /// A fresh install folder whose settings.json sets a free port whose next port, where the app
    /// hosts its MQTT broker, is free too. Both lie below the ephemeral ports (32768 up), so no
    /// outgoing connection of another test takes one before the app binds it.
    /// </summary>
    internal static string NewInstall(out int port)
    {
        while (true)
        {
            port = Random.Shared.Next(20000, 32000);
            try
            {
                foreach (var candidate in new[] { port, port + 1 })
                {
                    var listener = new TcpListener(IPAddress.Any, candidate);
                    listener.Start();
                    listener.Stop();
                }
                break;
            }
            catch (SocketException) { }
        }

        var install = Directory.CreateTempSubdirectory("soltaro").FullName;
        File.WriteAllText(Path.Combine(install, "settings.json"), $"{{\"ListenPortNumber\": {port}}}");
        return install;
    }

    /// <summary>Starts the app as a user would, on the given install folder.</summary>
    internal static Process StartApp(string install)
    {
        var app = typeof(ElneNia.SoltaRo.WebApp.Program).Assembly.Location;
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{app}\" --install={install}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
