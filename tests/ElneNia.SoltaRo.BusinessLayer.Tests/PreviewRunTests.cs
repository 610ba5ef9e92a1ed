/*
 * Runs one job preview end to end with in-process parts. An MQTT broker on a free loopback port
 * carries the customer events. File repositories in temporary folders back the pending job queue
 * and the job history. The test plays the queue consumer: it dequeues the run the preview queued
 * and hands it to JobRunner, then waits for the preview to finish. The broker and event service
 * are stopped in finally, so a failed assertion does not leave them listening.
 */
using System.Net;
using System.Net.Sockets;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Server;
using NSubstitute;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class PreviewRunTests
{
    /// <summary>
    /// Gives every service that asks the same workspace id, ws1.
    /// </summary>
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    /// <summary>
    /// A job's test preview as the job editor runs it in server mode: queued on the on-prem web
    /// app's pending job queue, taken by the queue consumer to JobRunner, followed through the
    /// customer events (MQTT) and read back from the test database.
    /// </summary>
    [Fact]
    public async Task PreviewJob_RunsThroughTheQueueAndJobRunner_AsAHeldTestRun_AndReadsItsHistory()
    {
        KnownTypesBinder.Initialize(NullLogger.Instance);
        // Binding port 0 lets the operating system choose a free port; the listener is stopped at
        // once so the broker can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        var events = new MqttEventService();
        // The web app's broker listens on its own port plus one.
        await events.Start("test", new FixedSettings(new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port - 1 }));
        try
        {
            var customerEvents = new OnPremCustomerEventService(events);
            var repoPath = new RepoPathService(TempFolder.Create());
            var storage = new FileRepositoryStorageService(repoPath, new NullRepositoryCacheService());
            var remoteJobs = new RemoteJobRepositoryService(storage);
            var queue = new OnPremWebAppPendingJobQueue(remoteJobs, customerEvents);
            var localDisk = new LocalDiskStorage(new RepoPathService(TempFolder.Create()));
            var transient = new GlobalTransientStorageProvider(localDisk);
            // This one history service is shared by the runner, the baseline service, the job info
            // factory and the user database provider, so the preview reads back the run the runner
            // wrote.
            var history = new JobHistoryDatabaseRepositoryService(new Workspace(), storage, new FixedSettings(new CommonSettings()), transient, customerEvents);
            // JobExecutor gets null for three dependencies, a no-op notification service and the
            // licence from Licence.Licensed(), so the run needs no licence file or notification
            // setup.
            var runner = new JobRunner(customerEvents, transient, history, remoteJobs, new OnPremBaselineService(repoPath, history),
                new JobExecutor(null, null, null, new NullNotificationService(), transient, Licence.Licensed(), NullLogger.Instance), NullLogger.Instance);
            var jobInfoFactory = new JobInfoFactory(new Workspace(), new StaticCustomerInfoProvider(null), null, null, null, null, null, history, null);
            var userDatabases = new UserJobExecutionDatabaseProvider(history, new UserTransientStorageProvider(localDisk, Substitute.For<IUserSession>()));

            // A runtime job with no parameters; the later check that header.Name equals its first
            // argument shows that the queued run carries the runtime job's name.
            using var preview = new TestPreviewJob(new RuntimeJobV5("#1 North", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales", JobMetadata = new SerializableMetadataModel() },
                false, false, NullLogger.Instance);
            // Not awaited: generation stays pending until the queued run completes, which is why
            // IsRunning is true and CanGenerate false straight after.
            var generate = preview.GenerateTestData(new Workspace(), jobInfoFactory, userDatabases, customerEvents, null, null, queue);
            Assert.True(preview.IsRunning);
            Assert.False(preview.CanGenerate);

            // The queue consumer's part: take the queued run and hand it to the runner.
            var header = await queue.DequeueJobInfo();
            await runner.Run(header!.ExecutionId, "instance1", 1);
            // WaitAsync throws after 30 s, so the test fails instead of hanging if the preview
            // never sees the run finish.
            await generate.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.False(preview.IsRunning);
            Assert.True(preview.IsGenerated);
            Assert.Equal("#1 North", header.Name);
            Assert.Equal("Success - 1 of 1 tasks completed", preview.Status);
            Assert.NotNull(preview.DistributionDetailsList);
            var info = preview.JobExecutionDatabase.GetJobInfo();
            // The stored run is marked as a test run, held for delivery, and successful.
            Assert.True(info.TestMode && info.HoldForDelivery && info.Success);
        }
        finally
        {
            await events.Stop();
            await broker.StopAsync();
        }
    }
}
