/*
 * Runs the web app's queue controller and MQTT broker in this process on Kestrel, and builds a job
 * rig beside it from its parts on the same file repository. One job is queued on the web app side.
 * The rig's consumer, polled by TimerTaskService, takes it through the web app's route via
 * OnPremJobRigPendingJobQueue and hands it to its runner host. There a faked IJobRunnerHost runs
 * JobRunner in this process, writing history to the shared repository. Completion reaches the web
 * app's event service over MQTT, and the test then checks the rig's dequeue log, the empty queue
 * and the stored history.
 */
using System.Net;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.WebApp.Services;
using ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet.AspNetCore;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Load balancer mode: the web app's queue and its queue controller on the web app's port, its
/// MQTT broker on the next port, and a job rig beside it on the web app's repository.
/// </summary>
public class JobRigTests
{
    /// <summary>
    /// Fixes the workspace id at "ws1", the workspace the queued job names, so both history
    /// services read the job's own records.
    /// </summary>
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    [Fact]
    public async Task JobQueuedInTheWebApp_IsDequeuedByTheRig_AndItsRunReachesTheHistory()
    {
        // The serializer's known types are set once per process and other tests may already have
        // done it, hence the null check.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        // The web app listens on port, its broker on port + 1 and the rig on port + 2, so all
        // three ports must be free.
        var install = WebAppStartTests.NewInstall(out var port);
        var repoPath = new BootstrapperSettingsService(install).GetEffectiveRepositoryPath();
        // One storage instance on the install's repository path, shared by the web app side, the
        // rig and the final history check.
        var storage = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
        // The web app's address, where the rig and its runners reach the queue and the broker.
        storage.SetItem("Settings/settings.json", new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port });
        // Reads settings from storage on every call, so both sides see the address written just
        // above.
        var settings = Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => storage.GetItem<CommonSettings>("Settings/settings.json") });

        var events = new MqttEventService();
        var customerEvents = new OnPremCustomerEventService(events);
        // The web app's queue keeps jobs in the repository and raises its events through
        // customerEvents.
        var queue = new OnPremWebAppPendingJobQueue(new RemoteJobRepositoryService(storage), customerEvents);

        // As the web app's startup joins them: the controllers on its port, the broker on the next.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port);
            // The second listener serves MQTT only, matching the broker address the event services
            // derive from the settings.
            kestrel.Listen(IPAddress.Loopback, port + 1, listen => listen.UseMqtt());
        });
        // Controllers are discovered from the web app's assembly, which holds the queue controller
        // the rig calls.
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly);
        // WithoutDefaultEndpoint keeps the broker off its own port, so it is reached only through
        // the Kestrel listener on port + 1.
        builder.Services.AddHostedMqttServer(mqttServer => mqttServer.WithoutDefaultEndpoint()).AddMqttConnectionHandler().AddConnections();
        builder.Services.AddSingleton<IPendingJobQueue>(queue);
        builder.Services.AddSingleton<ILoadBalancerRepositoryService>(new LoadBalancerRepositoryService(storage));
        await using var web = builder.Build();
        web.MapControllers();
        // The host, and with it the broker, must be running before the event services start, or
        // their clients have no broker to connect to.
        await web.StartAsync();
        await events.Start("test", settings);

        // The rig as its startup joins it, on its own install folder and the web app's
        // repository, registered as the rig registers itself at its start. Its runner runs the job
        // in this process behind the licence, which the test's own call opens.
        var rigInstall = Directory.CreateTempSubdirectory("soltaro-rig").FullName;
        // The rig's own settings file: its listening port, the web app's repository path and the
        // instance id "rig1".
        File.WriteAllText(Path.Combine(rigInstall, "settings.json"), $"{{\"ListenPortNumber\": {port + 2}, \"RepositoryPath\": \"{repoPath}\", \"InstanceId\": \"rig1\"}}");
        var rigSettings = new BootstrapperSettingsService(rigInstall);
        var loadBalancer = new LoadBalancerRepositoryService(storage, new NullAuditService());
        // Registers "rig1", matching the rig's InstanceId, in the load balancer store the rig
        // queue reads.
        loadBalancer.WriteEntry(new LoadBalancerServerItem("rig1", "Rig 1"));
        var rigEvents = new MqttEventService();
        await rigEvents.Start("onpremjobrig", settings);
        var rigCustomerEvents = new OnPremCustomerEventService(rigEvents);
        // Transient storage on a separate temporary folder, shared by the runner, the executor and
        // the rig's history service.
        var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(Directory.CreateTempSubdirectory().FullName)));
        var rigHistory = new JobHistoryDatabaseRepositoryService(new Workspace(), storage, settings, transient, rigCustomerEvents);
        // The runner host's Run builds a JobRunner from the rig's services and runs it in this
        // process with the call's second argument, the instance id "rig1" and 1.
        var runnerHost = Fake<IJobRunnerHost>.Create(new()
        {
            ["Run"] = a => new JobRunner(rigCustomerEvents, transient, rigHistory, new RemoteJobRepositoryService(storage), new OnPremBaselineService(new RepoPathService(repoPath), rigHistory),
                new JobExecutor(null, null, null, new NullNotificationService(), transient, ViewTestSupport.Licensed(), NullLogger.Instance), NullLogger.Instance).Run((string)a[1], "rig1", 1)
        });
        var rigQueue = new OnPremJobRigPendingJobQueue(rigSettings, loadBalancer, settings, new AppHarLoggingFactory(NullLogger.Instance));
        var rigHost = new OnPremJobRigRunnerHost(rigSettings, loadBalancer, rigQueue, rigEvents,
            Fake<IRemoteExecutionRunnerFactory>.Create(new() { ["CreateInstance"] = _ => new LocalExecutionRunner(runnerHost, repoPath, NullLogger.Instance) }),
            NullLogger<OnPremJobRigRunnerHost>.Instance);
        // An in-memory configuration sets the rig consumer's polling interval to "1", so the timer
        // polls the queue at its shortest setting during the test.
        var timers = new TimerTaskService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Timers:OnPremJobRigJobQueueConsumerHostedService:PollingInterval"] = "1" }).Build(), null);
        // Only constructed: nothing else in the test keeps a reference to the consumer.
        _ = new OnPremJobRigJobQueueConsumerHostedService(timers, rigCustomerEvents, rigHost, NullLogger<OnPremJobRigJobQueueConsumerHostedService>.Instance);
        using var stop = new CancellationTokenSource();
        // The timer loop runs unawaited until the token is cancelled in the finally block.
        _ = timers.Run(stop.Token);
        try
        {
            var completed = new TaskCompletionSource();
            // One runtime job named "Sales" in workspace "ws1"; the history check later expects
            // this name.
            var job = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive)
            {
                RuntimeJobs = new List<RuntimeJobV5> { new("Sales job", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales", JobMetadata = new SerializableMetadataModel() } }
            };
            // Subscribed before enqueueing so the completion cannot arrive unobserved. Completions
            // for other executions are ignored.
            customerEvents.OnStatusComplete += (_, executionId, _) => { if (executionId == job.ExecutionId) completed.TrySetResult(); };
            queue.EnqueueJobInfo(job);

            // WaitAsync throws TimeoutException after 60 seconds if no completion arrives.
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // The rig took the job off the web app's queue through the dequeue route, and its run
            // reached the history that the web app reads.
            Assert.Contains(rigQueue.GetRecentHistory(), x => x.DequeuedAnItem && x.Message.Contains(job.ExecutionId));
            // The only job was taken by the rig, so a further dequeue finds none.
            Assert.Null(await queue.DequeueJobInfo());
            // A history service on the web app's events reads the run from storage, proving the
            // rig's record is visible to the web app.
            var history = new JobHistoryDatabaseRepositoryService(new Workspace(), storage, settings, transient, customerEvents);
            var info = history.GetJobInfoFromDatabase(job.ExecutionId);
            Assert.Equal("Sales", info.Name);
            Assert.True(info.Success);
        }
        finally
        {
            // Timers are cancelled first so no poll runs against a stopped host, then both MQTT
            // clients stop before the web host and its broker.
            stop.Cancel();
            await rigEvents.Stop();
            await events.Stop();
            await web.StopAsync();
        }
    }
}
