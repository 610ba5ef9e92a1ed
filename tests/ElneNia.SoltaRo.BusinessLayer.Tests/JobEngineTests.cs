/*
 * Runs the report engine in-process against temporary folders and checks its results end to end:
 * token replacement, parameter labels, a full job run, licence refusal, email combining, PDF and
 * zip output, load failures, held delivery, sheet copies and journal export. The nested Engine
 * builds the plugin registry, a service container, a network report folder holding one generated
 * workbook and a JobExecutor over them. Tests call CreateJob to get a runtime job and Run to
 * execute it into a fresh SQLite job database. They then read history, output files and the
 * delivery folder from that database and disk.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Plugin.Native.Plugin;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Plugin;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.SoltaRo.Web.Common.UI.License;
using GraphServer;
using NSubstitute;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class JobEngineTests
{
    [Fact]
    public void SheetTokens_AreReplacedByTheSheetsParameterValues_AndUnknownOnesDropped()
    {
        // Both token spellings are replaced from the dictionary, so "%param_Region% %param:Year%"
        // becomes "North 2025". The second assertion shows that a name missing from the dictionary
        // turns into an empty string rather than staying as literal text.
        var replacer = new SheetTokenReplacerV5(new Dictionary<string, string> { ["Region"] = "North", ["Year"] = "2025" }, NullLogger.Instance);

        Assert.Equal("Sales North 2025", replacer.TokenizeText("Sales %param_Region% %param:Year%"));
        Assert.Equal("Sales ", replacer.TokenizeText("Sales %param_Unknown%"));
    }

    [Fact]
    public void ParameterModeLabel_NamesTheOnePagePerItemMode_AndLeavesTheDefaultModeUnlabelled()
    {
        // A parameter built from only its name is in the default mode and has an empty label; only
        // collate with Page replication gets the text below.
        Assert.Equal("", new JobParameterModel("Region").GetMode());
        Assert.Equal("One page per item - Group & collate", new JobParameterModel("Region", collate: true, replicationMode: ReplicationModeType.Page).GetMode());
    }

    /// <summary>
    /// The minimal workspace locator the repository services need; every store in these tests sees
    /// the workspace "ws1".
    /// </summary>
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    /// <summary>
    /// The engine as the runner host joins it: the native plugin, a network folder holding the
    /// report and the test-mode distributor writing into another folder.
    /// </summary>
    internal class Engine
    {
        /// <summary>
        /// The network provider's root, into which the constructor saves Sales.xlsx.
        /// </summary>
        public readonly string ReportFolder = TempFolder.Create();
        /// <summary>
        /// The test distributor writes into the "out" subfolder here, so the tests check delivery
        /// by looking for files under DeliveryFolder/out.
        /// </summary>
        public readonly string DeliveryFolder = TempFolder.Create();
        /// <summary>
        /// Built last in the constructor, because it needs the plugin host, the report services,
        /// transient storage and the container's licence provider.
        /// </summary>
        public readonly JobExecutor Executor;
        public readonly SourceFileDescriptor Report;
        public readonly NetworkReportProvider Network;
        public readonly ServiceProvider Services;
        public readonly PluginServiceProviderHostRw Host;
        public readonly SourceReportService SourceReports;
        /// <summary>
        /// Gives each Run and Reopen its own temporary folder for the SQLite database.
        /// </summary>
        private readonly GlobalTransientStorageProvider _transient;

        /// <param name="addServices">Further services of the runner host's container; the licence
        /// provider is a licensed one unless they set another.</param>
        public Engine(Action<IServiceCollection>? addServices = null)
        {
            // The plugin registry is static and not thread-safe; the test classes that build an engine run in parallel.
            lock (typeof(PluginFactoryService))
            {
                KnownTypesBinder.Initialize(NullLogger.Instance);
                PluginFactoryService.Initialize(new List<IPluginFactory> { new NativeFactoryProvider(), new Office365FactoryProvider() }, NullLogger.Instance);
            }
            // A single repository store backs the distributor settings and the report provider
            // settings, so both are written to the same temporary folder.
            var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
            var audit = new NullAuditService();
            var distributors = new DistributorRepositoryService(storage, audit);
            // Registers settings for the test distributor so that a job's DestinationTypes can
            // name TestDistributor.DistributorID.
            distributors.SetDistributorSettings(new TestDistributorSettings());
            var services = new ServiceCollection()
                .AddSingleton<IWorkspaceLocator>(new Workspace())
                .AddSingleton<IRepositoryStorageService>(storage)
                .AddSingleton<IAuditService>(audit)
                .AddSingleton<IDistributorRepositoryService>(distributors)
                .AddSingleton(SignedInToMicrosoft365())
                .AddSingleton(Licence.Licensed());
            // Runs after the default registrations. Resolving a service gives the last one
            // registered, so a test that adds its own IServerLicenseProvider replaces
            // Licence.Licensed().
            addServices?.Invoke(services);
            Services = services.BuildServiceProvider();
            // The plugin host resolves plugin services from this container, including the
            // Microsoft 365 token factory used by the email distributor.
            var host = Host = new PluginServiceProviderHostRw(Services, NullLogger.Instance);
            var reports = new SourceReportRepositoryService(new Workspace(), storage, audit);
            var network = new NetworkReportProviderSettings { Enabled = true, RootDisplayName = "Reports", NetworkRootPath = ReportFolder };
            reports.SetSourceReportProviderSettings(network);

            // The report has one sheet with three cells to check. B1 joins "Region " with A1,
            // where the job writes its parameter. B2 always calculates to 42. C1 holds "Red" for
            // the tab-colour metadata.
            var book = new Workbook();
            book.Worksheets[0].Name = "Sales";
            book.Worksheets[0].Cells["B1"].Formula = "=\"Region \"&A1";
            book.Worksheets[0].Cells["B2"].Formula = "=6*7";
            book.Worksheets[0].Cells["C1"].PutValue("Red");
            book.Save(Path.Combine(ReportFolder, "Sales.xlsx"));
            // The settings are enabled and rooted at ReportFolder, so the host returns a network
            // provider that can import files from that folder by relative name.
            Network = (NetworkReportProvider)host.CreateReportProvider(network);
            Report = new SourceFileDescriptor(Network.ImportFile("Sales.xlsx", null));

            _transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(TempFolder.Create())));
            SourceReports = new SourceReportService(reports);
            // The licence provider comes from the container rather than being passed in, so the
            // override applied in addServices decides whether runs are refused.
            Executor = new JobExecutor(host, SourceReports, reports, new NullNotificationService(), _transient, Services.GetRequiredService<IServerLicenseProvider>(), NullLogger.Instance);
        }

        /// <summary>
        /// One runtime job over the report's one sheet with the Region parameter in A1.
        /// </summary>
        public RuntimeJobV5 CreateJob(JobStepOutputFileType outputType, string region)
        {
            // The job-level parameter carries one value with a matching display. The same value is
            // written into the sheet through the report parameter built below.
            var job = new RuntimeJobV5("Sales job", new List<RuntimeParameterValueV5> { new() { Name = "Region", Values = [region], Displays = [region] } }, new())
            {
                // With the variable below mapping Region to {region}, the output name becomes
                // "Sales North" for region North, and the engine adds the output type's extension
                // (.xlsx or .pdf in these tests).
                Name = "Sales",
                OutputFileName = "Sales {region}",
                OutputFileType = outputType,
                JobPath = "Jobs",
                JobMetadata = new SerializableMetadataModel(),
                Variables = new() { new VariableCodeParameter { Parameter = "Region", ReplacementKey = "{region}" } },
                CollateParameterNames = new(),
                DestinationTypes = new List<string> { TestDistributor.DistributorID },
            };
            // Points the test distributor at DeliveryFolder with the subfolder "out"; a successful
            // Excel run for North leaves DeliveryFolder/out/Sales North.xlsx.
            job.SetDistributorMetadata(new List<SavePropertyStorageBag>
            {
                new() { Id = TestDistributor.DistributorID, Settings = new() { ["OutputFilePath"] = DeliveryFolder, ["TestFolderName"] = "out" } }
            });
            // Writes the region value into A1 of the copied sheet, which is the cell the B1
            // formula reads.
            var parameter = new RuntimeReportParameterV5 { Name = "Region", WorksheetLocation = "A1", Value = region, Display = region };
            var sheet = new RuntimeWorksheetV5(new List<RuntimeReportParameterV5> { parameter }, 0)
            {
                SourceSheetName = "Sales", Included = true, WorksheetMetadata = new SerializableMetadataModel()
            };
            // Takes the tab colour from the value in C1. For the generated report that is "Red",
            // and the Excel test compares it with Color.Red.
            sheet.WorksheetMetadata.SetMetadata(new WorksheetTabColorMetadata { ValueType = SelectionTypeEnum.CellReference, Location = "C1" });
            job.Reports.Add(new RuntimeReportV5("Sales", new List<RuntimeWorksheetV5> { sheet }) { Name = "Sales", ReportFile = Report });
            return job;
        }

        /// <summary>
        /// Runs the jobs in a new job database and returns it, committed and readable.
        /// </summary>
        public async Task<IJobExecutionDatabase> Run(params RuntimeJobV5[] jobs) => await Run(false, jobs);

        /// <summary>
        /// Builds a second database object on the finished run: the first one's DatabaseFile with
        /// its last three characters cut off, plus a new temporary folder. The held-delivery test
        /// uses it to release reports later.
        /// </summary>
        public IJobExecutionDatabase Reopen(IJobExecutionDatabase database) =>
            new SqlLiteJobExecutionDatabase(database.DatabaseFile[..^3], _transient.GetTemporaryFolder(), NullLogger.Instance);

        /// <summary>
        /// The order matters. The log consumer starts before execution so the executor's logger has
        /// somewhere to write. The state is marked running with the configuration's status models,
        /// then complete. Awaiting EndLogConsumer before returning is what leaves the history
        /// readable to the caller.
        /// </summary>
        public async Task<IJobExecutionDatabase> Run(bool holdForDelivery, params RuntimeJobV5[] jobs)
        {
            var configuration = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive) { RuntimeJobs = jobs.ToList(), HoldForDelivery = holdForDelivery };
            // Gives the configuration its unique name before the database and logger are created
            // from it.
            configuration.SetUniqueName();
            var database = new SqlLiteJobExecutionDatabase(Path.Combine(TempFolder.Create(), "run.db"), _transient.GetTemporaryFolder(), NullLogger.Instance);
            database.BeginLogConsumer();
            var state = new LiveJobInfoState(configuration.ExecutionId, configuration.Name, "test");
            state.SetRunning(configuration.GetStatusModels());
            await Executor.ExecuteRuntimeJob(configuration, state, database, database.GetLogger(), 2);
            state.SetComplete();
            await database.EndLogConsumer();
            return database;
        }
    }

    [Fact]
    public async Task RuntimeJob_WritesItsParameter_CalculatesTheReport_AndDeliversTheWorkbook()
    {
        var engine = new Engine();
        // One Excel job for North, run with the default licensed provider.
        using var database = await engine.Run(engine.CreateJob(JobStepOutputFileType.Excel, "North"));

        var history = Assert.Single(database.GetRuntimeJobHistory());
        // Passes the job's exception texts as the failure message, so a failed run shows why.
        Assert.True(history.JobResult.Success, string.Join(Environment.NewLine, history.JobResult.Exceptions));
        Assert.Equal("Sales North.xlsx", Assert.Single(history.JobResult.OutputFiles));
        // Reads the output back from the job database, not from the delivery folder.
        var output = new Workbook(database.GetRuntimeJobOutputFile(history.EntryBasePath, "Sales North.xlsx").SourceStream);
        // Region North is in B1 only because A1 was written and the workbook recalculated: "Region
        // " joined with "North".
        Assert.Equal("Region North", output.Worksheets["Sales"].Cells["B1"].StringValue);
        Assert.Equal("42", output.Worksheets["Sales"].Cells["B2"].StringValue);
        // Red here comes from the C1 tab-colour metadata set in CreateJob.
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), output.Worksheets["Sales"].TabColor.ToArgb());
        Assert.True(File.Exists(Path.Combine(engine.DeliveryFolder, "out", "Sales North.xlsx")));
        Assert.True(database.GetJobInfo().Success);
    }

    /// <summary>
    /// On an install without a licence (the app's own provider on a fresh folder) the run itself is
    /// refused: it ends failed with the run dialogs' message in its entry and log report, and
    /// nothing is calculated or delivered.
    /// </summary>
    [Fact]
    public async Task RunWithoutALicence_IsRefusedWithTheLicenceMessage_AndDeliversNothing()
    {
        // A repository on a fresh temporary folder holds no licence, so the app's on-prem provider
        // built over it reports the install as unlicensed.
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        using var unlicensed = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(storage), new LicenseStorageServiceFactoryWithRepository(storage));
        // Replaces the licensed provider through addServices; the executor gets this one from the
        // container.
        var engine = new Engine(x => x.AddSingleton<IServerLicenseProvider>(unlicensed));
        using var database = await engine.Run(engine.CreateJob(JobStepOutputFileType.Excel, "North"));

        var info = database.GetJobInfo();
        Assert.False(info.Success);
        // The refusal is recorded as the single error detail of the job info and also appears in
        // the log report.
        Assert.Contains("SoltaRo requires a license.", Assert.Single(info.ErrorDetails));
        Assert.Contains("SoltaRo requires a license.", database.GetJobLogReport());
        // No runtime job ran, so there is no runtime history entry and the delivery folder has no
        // "out" subfolder.
        Assert.Empty(database.GetRuntimeJobHistory());
        Assert.False(Directory.Exists(Path.Combine(engine.DeliveryFolder, "out")));
    }

    /// <summary>
    /// A substitute factory that returns a token for any requested name, so code asking it for a
    /// token sees a signed-in account without a real login.
    /// </summary>
    private static IOffice365ServiceFactory SignedInToMicrosoft365()
    {
        var factory = Substitute.For<IOffice365ServiceFactory>();
        factory.GetToken(Arg.Any<string>()).Returns(new Oauth2Token { AccessTokenNew = "token" });
        return factory;
    }

    [Fact]
    public async Task EmailStepsThatCombineFiles_SendOneEmailWithTheOutputsOfTheRunsJobs()
    {
        await using var graph = await GraphStandIn.StartAsync(new GraphUser("u1", "me@contoso.example", "Me"), "https://contoso-my.sharepoint.example/personal/me/Documents");
        GraphClient.GraphBaseUrl = graph.BaseUrl;
        var engine = new Engine();
        // Enables the email distributor with Graph authentication; the jobs can only target it
        // once it is enabled.
        engine.Services.GetRequiredService<IDistributorRepositoryService>().SetDistributorSettings(new EmailDistributorSettings { Enabled = true, EmailAuthType = SMTPAuthenticationType.Graph });
        var jobs = new[] { "North", "South" }.Select((region, i) =>
        {
            var job = engine.CreateJob(JobStepOutputFileType.PDF, region);
            // Entries 0 and 1 mark the two jobs as separate entries of the run.
            job.BurstSetEntryIndex = i;
            job.DestinationTypes = [EmailDistributor.DistributorID];
            // AllowCombineFiles lets the two jobs' PDFs go out together, so one mail is expected
            // rather than one per job.
            job.SetDistributorMetadata([new() { Id = EmailDistributor.DistributorID, Settings = new() { ["EmailTo"] = "ann@contoso.example", ["AllowCombineFiles"] = "True" } }]);
            return job;
        }).ToArray();

        using var database = await engine.Run(jobs);

        var mail = Assert.Single(graph.SentMails);
        // Sorting the attachment names makes the check independent of attachment order.
        Assert.Equal(new[] { "Sales North.pdf", "Sales South.pdf" }, mail["Message"]!["attachments"]!.AsArray().Select(x => x!["name"]!.GetValue<string>()).Order());
    }

    [Fact]
    public async Task PdfJob_WritesAPdfPerBurstValue_AndZipsThemWhenAsked()
    {
        var engine = new Engine();
        var north = engine.CreateJob(JobStepOutputFileType.PDF, "North");
        var south = engine.CreateJob(JobStepOutputFileType.PDF, "South");
        // North keeps entry index 0 and South becomes entry 1.
        south.BurstSetEntryIndex = 1;
        // Only South zips its output, so the run should yield one plain PDF and one zip.
        south.JobMetadata.GetMetadata<JobFileDistributionMetadata>().ZipOutput = true;
        using var database = await engine.Run(north, south);

        // Collects output names across both history entries in sorted order. North gives "Sales
        // North.pdf" and South gives "Sales South.zip".
        var outputs = database.GetRuntimeJobHistory().SelectMany(x => x.JobResult.OutputFiles).OrderBy(x => x).ToList();
        Assert.Equal(new[] { "Sales North.pdf", "Sales South.zip" }, outputs);
        var pdf = database.GetRuntimeJobHistory().Single(x => x.JobResult.OutputFiles.Contains("Sales North.pdf"));
        using var pdfStream = database.GetRuntimeJobOutputFile(pdf.EntryBasePath, "Sales North.pdf").SourceStream;
        // A PDF file starts with the "%PDF" header, so reading its first line checks the format.
        Assert.StartsWith("%PDF", new StreamReader(pdfStream).ReadLine());
    }

    [Fact]
    public async Task ReportThatCannotBeLoaded_FailsItsRuntimeJob_AndTheErrorIsInTheHistory()
    {
        var engine = new Engine();
        var job = engine.CreateJob(JobStepOutputFileType.Excel, "North");
        // Points the report at a file that was never saved into ReportFolder, so the runtime job
        // fails when it loads the report.
        job.Reports[0].ReportFile.FileId = "Missing.xlsx";
        using var database = await engine.Run(job);

        var result = Assert.Single(database.GetRuntimeJobHistory()).JobResult;
        Assert.False(result.Success);
        Assert.Empty(result.OutputFiles);
        // The failure is kept as one exception text in the runtime job's history entry.
        Assert.Contains("was not found", Assert.Single(result.Exceptions));
        Assert.False(database.GetJobInfo().Success);
        // Nothing was produced, so the test distributor never created its "out" subfolder.
        Assert.False(Directory.Exists(Path.Combine(engine.DeliveryFolder, "out")));
    }

    [Fact]
    public void RuntimeJobResult_ThatFailedWithCalculationWarnings_FiltersAsAFailure()
    {
        // When a job failed, Failure outranks its calculation warnings; Warnings is the filter
        // only for a job that succeeded with warnings.
        Assert.Equal("Failure", new SaveRuntimeJobResult { Success = false, HasCalcWarnings = true }.StatusFilter);
        Assert.Equal("Warnings", new SaveRuntimeJobResult { Success = true, HasCalcWarnings = true }.StatusFilter);
    }

    [Fact]
    public async Task HeldJob_DeliversNothing_UntilItsReportsAreReleased()
    {
        var engine = new Engine();
        // Passing true for holdForDelivery stores the output in history without running the
        // distribution step.
        using var database = await engine.Run(true, engine.CreateJob(JobStepOutputFileType.Excel, "North"));
        var delivered = Path.Combine(engine.DeliveryFolder, "out", "Sales North.xlsx");
        Assert.False(File.Exists(delivered));

        // A second configuration in History mode, carrying the runtime history the held run
        // stored.
        var release = new JobInfoConfiguration("c1", "ws1", "Sales", InvocationMethodEnum.Interactive)
        {
            JobInfoMode = JobInfoModeEnum.History,
            HistoryJobs = database.GetRuntimeJobHistory()
        };
        var state = new LiveJobInfoState(release.ExecutionId, release.Name, "test");
        // Opens a new database object over the finished run; its log consumer records the release.
        using var reopened = engine.Reopen(database);
        reopened.BeginLogConsumer();
        // Releasing the history jobs runs their distribution, which writes the held file into
        // DeliveryFolder/out.
        await engine.Executor.ReleaseReports(release, state, reopened, reopened.GetLogger(), 1);
        await reopened.EndLogConsumer();

        Assert.True(File.Exists(delivered));
        // The released entry now has one distribution history record, and it succeeded.
        Assert.True(Assert.Single(reopened.GetRuntimeJobHistory()).DistributionHistory.Single().Success);
    }

    /// <summary>
    /// Two sheets of the run from the one report sheet: the second, whose Region is empty, is a copy
    /// of the report's sheet as it was, not of the first sheet after North was written into it.
    /// </summary>
    [Fact]
    public async Task SecondSheetFromTheSameReportSheet_StartsFromTheReport_NotFromTheFirstSheetsValues()
    {
        var engine = new Engine();
        var job = engine.CreateJob(JobStepOutputFileType.Excel, "North");
        var report = job.Reports.Single();
        // Index 1 adds a second included sheet from the same "Sales" source sheet with an empty
        // Region in A1.
        report.Worksheets.Add(new RuntimeWorksheetV5(new List<RuntimeReportParameterV5> { new() { Name = "Region", WorksheetLocation = "A1", Value = "", Display = "" } }, 1)
        {
            SourceSheetName = "Sales", Included = true, WorksheetMetadata = new SerializableMetadataModel()
        });
        using var database = await engine.Run(job);

        var history = Assert.Single(database.GetRuntimeJobHistory());
        Assert.True(history.JobResult.Success, string.Join(Environment.NewLine, history.JobResult.Exceptions));
        var output = new Workbook(database.GetRuntimeJobOutputFile(history.EntryBasePath, "Sales North.xlsx").SourceStream);
        // B1 values are sorted before comparing. With an empty A1, "Region " trims to "Region",
        // while the first sheet shows "Region North". A copy of the first sheet would show "Region
        // North" twice.
        Assert.Equal(new[] { "Region", "Region North" }, output.Worksheets.Select(x => x.Cells["B1"].StringValue.Trim()).OrderBy(x => x));
    }

    [Fact]
    public void JournalAccountActivity_IsExportedWithItsLinesAndTotals_AsExcelOrPdf()
    {
        // One account header with one line group of two entries: a 100 debit and a 40 credit.
        var activity = new JournalAccountActivityDto
        {
            HeaderElementSelections = { ["Account"] = "4000" },
            LineItemGroups =
            {
                new JournalAccountActivityLineGroupDto
                {
                    LineDimensionSelections = { ["Company"] = "C1" },
                    Lines =
                    {
                        new JournalAccountActivityLineDto { EntryNumber = "JE-1", DrAmount = 100, NetAdjustment = 100 },
                        new JournalAccountActivityLineDto { EntryNumber = "JE-2", CrAmount = 40, NetAdjustment = -40 }
                    }
                }
            }
        };
        var export = new JournalExportService();

        // Excel export yields one worksheet: the header selection in B1, lines further down with
        // JE-2 in B6, and a Total row in B7.
        var book = new Workbook(export.JournalAccountActivityExportToFile(new() { activity }, new JournalExportOptions { Format = JournalExportFormat.Excel }));
        var cells = Assert.Single(book.Worksheets).Cells;
        Assert.Equal("4000", cells["B1"].StringValue);
        Assert.Equal("JE-2", cells["B6"].StringValue);
        Assert.Equal("Total", cells["B7"].StringValue);
        // 60 is what the two lines net to (100 debit, 40 credit).
        Assert.Equal(60d, Convert.ToDouble(cells["F7"].Value));

        var pdf = export.JournalAccountActivityExportToFile(new() { activity }, new JournalExportOptions { Format = JournalExportFormat.Pdf });
        // Rewinding makes the header check read from the start wherever the export left the
        // position.
        pdf.Position = 0;
        Assert.StartsWith("%PDF", new StreamReader(pdf).ReadLine());
    }
}
