using System.Diagnostics;
using System.Net;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet.AspNetCore;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Load balancer mode: the web app's queue and its queue controller on the web app's port, its
/// MQTT broker on the next port, and a job rig started as a user starts one beside the web app.
/// </summary>
public class JobRigTests
{
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    [Fact]
    public async Task JobQueuedInTheWebApp_IsDequeuedByTheRig_AndItsRunReachesTheHistory()
    {
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        var install = WebAppStartTests.NewInstall(out var port);
        var repoPath = new BootstrapperSettingsService(install).GetEffectiveRepositoryPath();
        var storage = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
        // The web app's address, where the rig and its runners reach the queue and the broker.
        storage.SetItem("Settings/settings.json", new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port });
        var settings = Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => storage.GetItem<CommonSettings>("Settings/settings.json") });

        var events = new MqttEventService();
        var customerEvents = new OnPremCustomerEventService(events);
        var queue = new OnPremWebAppPendingJobQueue(new RemoteJobRepositoryService(storage), customerEvents);

        // As the web app's startup joins them: the controllers on its port, the broker on the next.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port);
            kestrel.Listen(IPAddress.Loopback, port + 1, listen => listen.UseMqtt());
        });
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly);
        builder.Services.AddHostedMqttServer(mqttServer => mqttServer.WithoutDefaultEndpoint()).AddMqttConnectionHandler().AddConnections();
        builder.Services.AddSingleton<IPendingJobQueue>(queue);
        builder.Services.AddSingleton<ILoadBalancerRepositoryService>(new LoadBalancerRepositoryService(storage));
        await using var web = builder.Build();
        web.MapControllers();
        await web.StartAsync();
        await events.Start("test", settings);

        // The rig: its own install folder and port, on the web app's repository.
        var rigInstall = WebAppStartTests.NewInstall(out var rigPort);
        File.WriteAllText(Path.Combine(rigInstall, "settings.json"), $"{{\"ListenPortNumber\": {rigPort}, \"RepositoryPath\": \"{repoPath}\"}}");
        var app = typeof(Program).Assembly.Location;
        using var rig = Process.Start(new ProcessStartInfo("dotnet", $"\"{app}\" --appmode=OnPremJobApp --install={rigInstall} --Timers:OnPremJobRigJobQueueConsumerHostedService:PollingInterval=1")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        rig.OutputDataReceived += (_, _) => { };
        rig.ErrorDataReceived += (_, _) => { };
        rig.BeginOutputReadLine();
        rig.BeginErrorReadLine();
        try
        {
            var completed = new TaskCompletionSource();
            var job = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive)
            {
                RuntimeJobs = new List<RuntimeJobV5> { new("Sales job", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales", JobMetadata = new SerializableMetadataModel() } }
            };
            customerEvents.OnStatusComplete += (_, executionId, _) => { if (executionId == job.ExecutionId) completed.TrySetResult(); };
            queue.EnqueueJobInfo(job);

            await completed.Task.WaitAsync(TimeSpan.FromSeconds(120));
            // The rig took the job off the web app's queue, and its runner wrote the run into the
            // history that the web app reads.
            Assert.Null(await queue.DequeueJobInfo());
            var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(Directory.CreateTempSubdirectory().FullName)));
            var history = new JobHistoryDatabaseRepositoryService(new Workspace(), storage, settings, transient, customerEvents);
            var info = history.GetJobInfoFromDatabase(job.ExecutionId);
            Assert.Equal("Sales", info.Name);
            Assert.True(info.Success);
        }
        finally
        {
            rig.Kill(true);
            await events.Stop();
            await web.StopAsync();
        }
    }
}
