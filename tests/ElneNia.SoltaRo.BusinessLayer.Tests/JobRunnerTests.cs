/*
 * Exercises the on-prem job pipeline: the queue and monitor over a real local MQTT broker,
 * JobRunner with the history store, the local API, history comparison and the runner host's
 * container. OnPremJobSide starts a broker on a free loopback port and joins the event service,
 * customer events, monitor, queue and file stores to it. Tests enqueue jobs and then poll with
 * Until, because status changes arrive through broker messages rather than synchronously. WriteRun
 * builds a job database by logging assets directly, without the engine, so two runs can be
 * compared.
 */
using System.Net;
using System.Net.Sockets;
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using Newtonsoft.Json.Linq;
using MQTTnet;
using MQTTnet.Server;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using NSubstitute;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class JobRunnerTests
{
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    /// <summary>
    /// The on-prem web app's job side as its startup joins it: the MQTT broker and event service,
    /// the customer events, the monitor, the pending job queue and the stores behind them.
    /// </summary>
    private class OnPremJobSide : IAsyncDisposable
    {
        /// <summary>
        /// Disposed by DisposeAsync after Events has stopped.
        /// </summary>
        private readonly MqttServer _broker;
        public readonly MqttEventService Events = new();
        public readonly OnPremCustomerEventService CustomerEvents;
        public readonly JobExecutionMonitor Monitor;
        public readonly OnPremWebAppPendingJobQueue Queue;
        public readonly RepoPathService RepoPath = new(TempFolder.Create());
        public readonly FileRepositoryStorageService Storage;
        public readonly RemoteJobRepositoryService RemoteJobs;
        public readonly GlobalTransientStorageProvider Transient = new(new LocalDiskStorage(new RepoPathService(TempFolder.Create())));

        /// <summary>
        /// Construction order follows the dependencies: customer events wrap the event service, and
        /// the monitor and queue both use the customer events, with the queue also storing through
        /// RemoteJobs.
        /// </summary>
        private OnPremJobSide(MqttServer broker)
        {
            _broker = broker;
            CustomerEvents = new OnPremCustomerEventService(Events);
            Monitor = new JobExecutionMonitor(CustomerEvents);
            Storage = new FileRepositoryStorageService(RepoPath, new NullRepositoryCacheService());
            RemoteJobs = new RemoteJobRepositoryService(Storage);
            Queue = new OnPremWebAppPendingJobQueue(RemoteJobs, CustomerEvents);
        }

        public static async Task<OnPremJobSide> Start()
        {
            // Done here because the stores below deserialize saved types through the known-types
            // binder.
            KnownTypesBinder.Initialize(NullLogger.Instance);
            // Binding to port 0 makes the system pick a free loopback port. The listener is
            // stopped at once so the broker can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
            await broker.StartAsync();
            var side = new OnPremJobSide(broker);
            // The web app's broker listens on its own port plus one.
            await side.Events.Start("test", new FixedSettings(new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port - 1 }));
            return side;
        }

        /// <summary>
        /// Stops the event service first, while the broker it talks to is still running, then stops
        /// and disposes the broker.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Events.Stop();
            await _broker.StopAsync();
            _broker.Dispose();
        }
    }

    /// <summary>
    /// Polls every 100 ms up to 150 times, about 15 seconds, then asserts once more so a condition
    /// still false fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task QueuedJob_RunsThroughJobRunner_TheMonitorFollowsItsStatus_AndHistoryRecordsIt()
    {
        await using var side = await OnPremJobSide.Start();
        var statuses = new List<string>();
        // Records a snapshot of every job as "status|running runtime jobs" on each update. The
        // list is locked because updates can arrive while the test reads it.
        side.Monitor.OnUpdate += () =>
        {
            lock (statuses)
                statuses.AddRange(side.Monitor.JobList.ToList().Select(x => x.Status + "|" + x.RunningRuntimeJobs.Count));
        };
        var history = new JobHistoryDatabaseRepositoryService(new Workspace(), side.Storage, new FixedSettings(new CommonSettings()), side.Transient, side.CustomerEvents);
        // The job below has no reports, so the executor is built without a plugin host or report
        // services.
        var executor = new JobExecutor(null, null, null, new NullNotificationService(), side.Transient, Licence.Licensed(), NullLogger.Instance);
        // The runner takes the job from RemoteJobs by execution id, runs it with the executor and
        // commits it through the history service.
        var runner = new JobRunner(side.CustomerEvents, side.Transient, history, side.RemoteJobs, new OnPremBaselineService(side.RepoPath, history), executor, NullLogger.Instance);
        var job = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive)
        {
            RuntimeJobs = new List<RuntimeJobV5> { new("Sales job", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales", JobMetadata = new SerializableMetadataModel() } }
        };

        side.Queue.EnqueueJobInfo(job);
        // Waits until the queue's broadcast has reached the monitor as Pending before dequeuing.
        await Until(() => side.Monitor.GetStatusForJobId(job.ExecutionId)?.Status == "Pending");
        var header = await side.Queue.DequeueJobInfo();
        await runner.Run(header!.ExecutionId, "instance1", 1);

        // The final status reaches the monitor, then the history commit's COMPLETE removes the job.
        await Until(() => { lock (statuses) return statuses.Contains("Finished - 1 of 1 tasks completed|1"); });
        await Until(() => side.Monitor.JobList.Count == 0);
        // The job info is read back from the history store for the execution id.
        var info = history.GetJobInfoFromDatabase(job.ExecutionId);
        Assert.Equal("Sales", info.Name);
        Assert.True(info.Success);
        Assert.NotNull(info.EndTime);
    }

    [Fact]
    public async Task LocalApi_ReportsAQueuedJobsStatus_AndItsCancelKeepsTheJobFromRunning()
    {
        await using var side = await OnPremJobSide.Start();
        // Only the queue and monitor are passed; status and cancel need nothing else.
        var api = new SoltaRoAPIrw(new Workspace(), side.Queue, side.Monitor, null, null, null);
        var job = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.RestApi);
        side.Queue.EnqueueJobInfo(job);
        // The status command reads the monitor, so the test waits until the job has arrived there.
        await Until(() => side.Monitor.GetStatusForJobId(job.ExecutionId) != null);

        Assert.Equal("Pending", JObject.FromObject(api.RunStatusCommand("", "jobId=" + job.ExecutionId))["Status"]!.ToString());
        api.RunCancelCommand("", "jobId=" + job.ExecutionId);

        // After cancel the job leaves the monitor and the queue has nothing left to dequeue.
        await Until(() => side.Monitor.JobList.Count == 0);
        Assert.Null(await side.Queue.DequeueJobInfo());
    }

    [Fact]
    public async Task LocalApi_RunsALegacyJobNamedInTheQueryString_WhenTheBodyIsEmpty()
    {
        var queue = Substitute.For<IPendingJobQueue>();
        var factory = Substitute.For<IJobInfoFactory>();
        var job = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.RestApi) { RuntimeJobs = new() };
        // The substitute answers only for this exact translation. The query
        // "jobName=Sales&parameters=Region=North" has to arrive as "Sales;Sales!Region|North" with
        // the other arguments as given, or no job is returned.
        factory.CreateTIProcessJobInfo("", null, "Sales;Sales!Region|North", false).Returns(job);
        var api = new SoltaRoAPIrw(new Workspace(), queue, null, null, factory, null);

        var result = JObject.FromObject(await api.RunRunCommand("", "jobName=Sales&parameters=Region=North"));

        Assert.Equal(job.ExecutionId, result["ExecutionId"]!.ToString());
        // The job the factory built is enqueued exactly once, and its id is the one the command
        // returns.
        queue.Received(1).EnqueueJobInfo(job);
    }

    [Fact]
    public void ApiJobStatus_OfACancelledJobThatCompleted_IsCancelled()
    {
        // Complete as a run state with "Cancelled" as its status text.
        var job = new RunningJobViewModel("ws1", "e1", "Sales") { RunStateEnum = JobStatusStateEnum.Complete, Status = "Cancelled" };

        Assert.Equal("Cancelled", new JobStatusDtoApiV1(job).Status);
    }

    /// <summary>
    /// A run's database as the engine writes it: one runtime job whose output workbook holds value
    /// in Sales!B2.
    /// </summary>
    private static SqlLiteJobExecutionDatabase WriteRun(int value)
    {
        // Each call gets its own transient folder and a new database, so two runs do not share
        // files.
        var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(TempFolder.Create())));
        var database = new SqlLiteJobExecutionDatabase("run", transient.GetTemporaryFolder(), NullLogger.Instance);
        var job = new RuntimeJobV5("Sales job", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales" };
        var configuration = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive) { RuntimeJobs = new() { job } };
        configuration.SetUniqueName();
        var book = new Workbook();
        book.Worksheets[0].Name = "Sales";
        book.Worksheets[0].Cells["B2"].PutValue(value);
        var output = new MemoryStream();
        book.Save(output, SaveFormat.Xlsx);

        database.BeginLogConsumer();
        // Runtime job items go through a logger named by the job's unique name, set by
        // SetUniqueName just above.
        var logger = database.GetLogger(job.UniqueName);
        logger.LogItem("Assets", "runtimejob.json", job);
        // The result lists Sales.xlsx as an output, and the Output item below holds that
        // workbook's bytes.
        logger.LogItem("Assets", "result.json", new SaveRuntimeJobResult(job.NameForLogging, job.UniqueName) { Success = true, OutputFiles = { "Sales.xlsx" } }, true);
        logger.LogItem("Output", "Sales.xlsx", output, true);
        // The job info is logged through the root logger with an empty folder.
        database.GetLogger().LogItem(string.Empty, "jobinfo.json", new SaveJobInfoEntry(configuration, new LiveJobInfoState(configuration.ExecutionId, "Sales", "test"), true, false, new()), true);
        // Waits for the consumer to finish so the database is committed before Compare reads it.
        database.EndLogConsumer().Wait();
        return database;
    }

    [Fact]
    public void HistoryCompare_PassesTheSameOutput_AndReportsAChangedCell()
    {
        // Compare deserializes the logged job and result items, which needs the known-types
        // binder.
        KnownTypesBinder.Initialize(NullLogger.Instance);
        using var baseline = WriteRun(42);

        Assert.True(HistoryCompareService.Compare(baseline, WriteRun(42)).Pass);
        // A run whose B2 holds 43 must fail a check named after the output file, with B2 in its
        // message.
        var changed = HistoryCompareService.Compare(baseline, WriteRun(43));
        Assert.Contains(changed.Checks, x => !x.Pass && x.Name == "Sales.xlsx" && x.Message.Contains("B2"));
    }

    [Fact]
    public async Task RunnerContainer_ServesWhatTheTM1PluginNeeds_AndRecordsATraceLoggedRunsHar()
    {
        var install = TempFolder.Create();
        // Builds the runner host's container the way the on-prem host does, over a fresh install
        // folder and workspace "ws1".
        using var services = OnPremJobRunnerHostServiceProvider.CreateServiceProvider(new BootstrapperSettingsService(install), install, "ws1", NullLogger.Instance);

        // The run's plugin host asks every plugin factory for its service provider before it loads a report.
        Assert.NotNull(new TM1FactoryProviderRw().CreateServiceProvider(services, NullLogger.Instance));

        // While a trace-logged run logs to its database (as JobRunner links it), the plugins' HTTP calls are kept as HAR.
        var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(TempFolder.Create())));
        // TraceLogging marks this run as trace-logged, which is what makes the HAR handler keep
        // its calls.
        using var database = new SqlLiteJobExecutionDatabase("run", transient.GetTemporaryFolder(), NullLogger.Instance) { TraceLogging = true };
        database.BeginLogConsumer();
        ((ArchiveLoggerWrapper)services.GetRequiredService<ILogger>()).SetInnerLogger(database.GetLogger());
        await using var tm1 = await TM1Server.Tm1StandIn.StartAsync(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TM1Server/model.json")));
        // The client's handler comes from the container's HAR logging factory, the handler plugins
        // use for their HTTP calls.
        using var client = new HttpClient(services.GetRequiredService<ICWHarLoggingFactory>().GetDelegatingHandler());
        await client.GetAsync(new Uri(tm1.BaseAddress, "api/v1/Configuration"));
        // Ending the consumer commits the logged items before the HAR entries are read.
        await database.EndLogConsumer();
        // One GET was made, so exactly one HAR entry is expected.
        Assert.Single(database.GetHarEntries());
    }
}
