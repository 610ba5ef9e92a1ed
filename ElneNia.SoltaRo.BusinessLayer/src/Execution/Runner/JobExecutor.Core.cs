/*
 * Runs a job's runtime jobs and records everything on the run's database. ExecuteRuntimeJob starts
 * every runtime job at once under a semaphore of maxThreads. Each step calculates its reports one
 * by one in ExecuteReport, builds the output files in GenerateOutput, logs them and, if nothing
 * failed, distributes them. ReleaseReports instead rebuilds distributors from a held run's
 * recorded details and sends its stored output. Both entry points set the shared per-run fields
 * first, send the deferred e-mails after all steps and end in FinishRun, so an instance serves one
 * run at a time.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.Execution.Zip;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Web.Common.UI.License;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner;

/// <summary>
/// The job engine: each runtime job opens its report workbooks, writes their parameters, calculates
/// them through the plugins' calculation services, writes the outputs the job asks for and hands
/// them to the job's distributors. Everything a run produces goes into the run's job database:
/// per runtime job "{UniqueName}/Assets" (runtimejob.json, result.json, outline.json,
/// logreport.txt), "{UniqueName}/Output" (the output files) and "{UniqueName}/Distribution/{id}"
/// (distribution_details.json, distribution_history.json, Streams); the run's jobinfo.json and
/// logreport.txt sit at the root.
/// </summary>
public partial class JobExecutor
{
    private readonly IPluginServiceProviderHostRw _pluginServiceProviderHost;
    private readonly ISourceReportService _sourceReportService;
    private readonly ISourceReportRepositoryService _sourceReportRepositoryService;
    private readonly INotificationService _notificationService;
    private readonly IGlobalTransientStorageProvider _transientStorageProvider;
    private readonly IServerLicenseProvider _serverLicenseProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Taken from the job state at the start of each run and checked between reports, destinations
    /// and distributions.
    /// </summary>
    private CancellationToken _cancellationToken;
    /// <summary>
    /// E-mail steps that combine files keep their messages (on the run's streams and temp files)
    /// until the run's jobs are done; then those to the same recipients are merged and sent.
    /// </summary>
    private readonly List<IEmailDistributor> _deferredEmails = new();
    /// <summary>
    /// The run-wide stream factory and temp files are set at the start of a run and disposed when
    /// it returns; combined e-mails use them so their content outlives the steps' own factories.
    /// </summary>
    private StreamFactory _runStreams;
    private TempFileService _runTempFiles;

    public JobExecutor(IPluginServiceProviderHostRw pluginServiceProviderHost, ISourceReportService sourceReportService,
        ISourceReportRepositoryService sourceReportRepositoryService, INotificationService notificationService,
        IGlobalTransientStorageProvider transientStorageProvider, IServerLicenseProvider serverLicenseProvider, ILogger logger)
    {
        _pluginServiceProviderHost = pluginServiceProviderHost;
        _sourceReportService = sourceReportService;
        _sourceReportRepositoryService = sourceReportRepositoryService;
        _notificationService = notificationService;
        _transientStorageProvider = transientStorageProvider;
        _serverLicenseProvider = serverLicenseProvider;
        _logger = logger;
    }

    public async Task ExecuteRuntimeJob(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IJobExecutionDatabase jobDatabase, IArchiveLogger rootLogger, int maxThreads)
    {
        _cancellationToken = jobState.CancellationToken;
        // Without a licence, the run has already been finished and recorded.
        if (RefusedWithoutLicense(jobConfiguration, jobState, rootLogger))
            return;
        var results = new List<SaveRuntimeJobResult>();
        var errors = new List<Exception>();
        // A missing list of runtime jobs runs nothing but still records a finished run.
        var runtimeJobs = jobConfiguration.RuntimeJobs ?? new List<RuntimeJobV5>();
        // These are disposed only after the deferred e-mails are sent and the run is finished,
        // since deferred messages still use these streams.
        using var runStreams = _runStreams = new StreamFactory();
        using var runTempFiles = _runTempFiles = new TempFileService(_transientStorageProvider);

        // At most maxThreads runtime jobs run at once.
        using var throttle = new SemaphoreSlim(Math.Max(1, maxThreads));
        // Every step starts now and waits for a slot; a maxThreads of 0 or below still allows one.
        await Task.WhenAll(runtimeJobs.Select(async runtimeJob =>
        {
            await throttle.WaitAsync();
            try
            {
                var result = await ExecuteRuntimeJobStep(jobConfiguration, runtimeJob, jobDatabase);
                // Steps finish on different threads, so the shared lists are only touched under a
                // lock.
                lock (results)
                    results.Add(result);
            }
            catch (Exception e)
            {
                // A step that throws is logged and counted as a run error, and the other steps
                // carry on.
                rootLogger.LogError(e, $"Runtime job '{runtimeJob.NameForLogging}' failed");
                lock (errors)
                    errors.Add(e);
            }
            finally
            {
                throttle.Release();
            }
        }));

        // E-mails from different steps can only be merged once every step has finished.
        await SendDeferredEmails(rootLogger, errors);
        // Steps finish in any order; the report lists them by their configured Order.
        FinishRun(jobConfiguration, jobState, rootLogger, results.OrderBy(x => x.Order).ToList(), errors);
    }

    public async Task ReleaseReports(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IJobExecutionDatabase jobDatabase, IArchiveLogger rootLogger, int maxThreads)
    {
        _cancellationToken = jobState.CancellationToken;
        if (RefusedWithoutLicense(jobConfiguration, jobState, rootLogger))
            return;
        var errors = new List<Exception>();
        // The held jobs are read back from this run's database; the configuration only names them.
        var storedJobs = jobDatabase.GetRuntimeJobHistory();
        // Only held jobs whose entry path is named in the configuration are released.
        var heldPaths = (jobConfiguration.HistoryJobs ?? new List<RuntimeJobHistory>()).Select(x => x.EntryBasePath).ToList();
        using var streamFactory = _runStreams = new StreamFactory();
        using var tempFileService = _runTempFiles = new TempFileService(_transientStorageProvider);

        foreach (var history in storedJobs.Where(x => heldPaths.Contains(x.EntryBasePath)))
        {
            _cancellationToken.CheckCancel();
            // Where the configuration has a status for the job, it wins over the stored one.
            var status = jobConfiguration.HistoryJobs.First(x => x.EntryBasePath == history.EntryBasePath).JobStepStatus ?? history.JobStepStatus;
            // Nothing is recalculated, so the step goes straight from begun to distributing.
            status.Begin();
            status.Distributing();
            var logger = jobDatabase.GetLogger(history.EntryBasePath);
            var stepErrors = new List<Exception>();
            var files = jobDatabase.GetRuntimeJobOutputFiles(history.EntryBasePath);
            // Each recorded destination is rebuilt and sent on its own; one failing distributor
            // does not stop the others.
            foreach (var details in jobDatabase.GetRuntimeJobDistributionDetails(history.EntryBasePath))
            {
                try
                {
                    using var distributor = _pluginServiceProviderHost.CreateDistributor(details.DistributorId, history.RuntimeJobModel.GetDistributorMetadata());
                    distributor.LoadFromDistributionDetails(details);
                    await Distribute(distributor, history.RuntimeJobModel, files, streamFactory, tempFileService, logger);
                }
                catch (Exception e)
                {
                    stepErrors.Add(e);
                }
            }
            status.End(stepErrors.Any() ? JobStepStatusState.CompleteWithErrors : JobStepStatusState.Complete, false, stepErrors);
            errors.AddRange(stepErrors);
        }

        await SendDeferredEmails(rootLogger, errors);
        // The results are those stored when the held run was calculated.
        FinishRun(jobConfiguration, jobState, rootLogger, storedJobs.Select(x => x.JobResult).ToList(), errors);
    }

    /// <summary>
    /// Every start of a run meets here: without a licence the run ends failed with the licence's
    /// message, before anything is calculated or distributed.
    /// </summary>
    private bool RefusedWithoutLicense(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IArchiveLogger rootLogger)
    {
        var license = _serverLicenseProvider.GetLicense();
        if (license.AllowAccess)
            return false;
        rootLogger.LogError(license.LicenseValidityMessage);
        // Finishing with the licence message as an error makes the run unsuccessful, so a failure
        // notification goes out if one is configured.
        FinishRun(jobConfiguration, jobState, rootLogger, new List<SaveRuntimeJobResult>(), new List<Exception> { new(license.LicenseValidityMessage) });
        return true;
    }

    /// <summary>
    /// Writes the run's entry and log report and sends the notification e-mail the run asks for.
    /// </summary>
    private void FinishRun(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IArchiveLogger rootLogger, List<SaveRuntimeJobResult> results, List<Exception> errors)
    {
        // A run with no steps and no errors counts as successful, since All is true on an empty
        // list.
        var success = !errors.Any() && results.All(x => x.Success);
        var warnings = results.Any(x => x.HasCalcWarnings);
        // The run is over once its steps are distributed: the entry keeps its end time and state.
        jobState.SetComplete();
        var jobInfo = new SaveJobInfoEntry(jobConfiguration, jobState, success, warnings, errors);
        var report = jobInfo.ProduceJobLogReport(results);
        rootLogger.LogItem(string.Empty, "jobinfo.json", jobInfo, true);
        rootLogger.LogItem(string.Empty, "logreport.txt", report, true);

        // Notifies when an address is set and either every run is reported or this one failed;
        // with failure-only set, a successful run sends nothing.
        if (!string.IsNullOrEmpty(jobConfiguration.NotificationEmail) && (!jobConfiguration.NotificationFailureOnly || !success))
        {
            try
            {
                _notificationService.Send(jobConfiguration.NotificationEmail, report, $"{jobConfiguration.Name} - {(success ? "Success" : "Failure")}");
            }
            catch (Exception e)
            {
                // A failed notification is only logged, so the run's records stay written.
                rootLogger.LogError(e, "Sending the job notification failed");
            }
        }
    }

    private async Task<SaveRuntimeJobResult> ExecuteRuntimeJobStep(JobInfoConfiguration jobConfiguration, RuntimeJobV5 runtimeJob, IJobExecutionDatabase jobDatabase)
    {
        var status = runtimeJob.JobStepStatus;
        var logger = jobDatabase.GetLogger(runtimeJob.UniqueName);
        var errors = new List<Exception>();
        var outputFileNames = new List<string>();
        var outline = new List<BookmarkOutline>();
        // These last only for this step; combined e-mails switch to the run-wide ones in
        // Distribute.
        using var streamFactory = new StreamFactory();
        using var tempFileService = new TempFileService(_transientStorageProvider);

        status.Begin();
        // The job definition is logged before anything runs, so even a failing step leaves it
        // behind.
        logger.LogItem("Assets", "runtimejob.json", runtimeJob);
        logger.LogInformation($"Runtime job '{runtimeJob.NameForLogging}'");
        try
        {
            status.Generating();
            foreach (var runtimeReport in runtimeJob.Reports)
            {
                // The report handler below filters out OperationCanceledException, so a
                // cancellation ends the step through the outer catch.
                _cancellationToken.CheckCancel();
                try
                {
                    await ExecuteReport(runtimeJob, runtimeReport, streamFactory, jobDatabase.GetLogger(runtimeJob.UniqueName, runtimeReport.UniqueName ?? runtimeReport.Name));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Any other exception fails only this report: the remaining reports still run,
                    // but the recorded error keeps the step from distributing.
                    logger.LogError(e, $"Report '{runtimeReport.Name}' failed");
                    errors.Add(new Exception($"Report '{runtimeReport.Name}': {e.Message}", e));
                }
            }

            status.Merging();
            // Output is built even after a report failed, from the reports that saved a workbook.
            var output = GenerateOutput(runtimeJob, streamFactory, logger);
            outline = output.Outline;
            var sendFiles = await GenerateZipFile(runtimeJob, streamFactory, tempFileService, logger, output.Files, errors);
            foreach (var sendFile in sendFiles)
            {
                // The stream is rewound before and after logging, so it starts at 0 both for the
                // archive and for the distributors.
                sendFile.SourceStream.Rewind();
                logger.LogItem("Output", sendFile.OutputFileName, sendFile.SourceStream, true);
                sendFile.SourceStream.Rewind();
                outputFileNames.Add(sendFile.OutputFileName);
            }

            // Failed reports and reports held back by their exception cells send nothing.
            if (!errors.Any() && sendFiles.Any())
            {
                status.Distributing();
                await DistributeRuntimeJob(jobConfiguration, runtimeJob, sendFiles, streamFactory, tempFileService, logger, errors);
            }
        }
        catch (OperationCanceledException e)
        {
            // Cancellation is recorded but not logged as a failure.
            errors.Add(e);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Runtime job failed");
            errors.Add(e);
        }

        var hasCalcWarnings = runtimeJob.Reports.Any(x => x.State.ReportCalcResult?.HasWarnings == true);
        // Cancelled wins over errors whenever the token was signalled, even if no error was
        // recorded; otherwise any error gives CompleteWithErrors.
        status.End(_cancellationToken.IsCancellationRequested ? JobStepStatusState.Cancelled : errors.Any() ? JobStepStatusState.CompleteWithErrors : JobStepStatusState.Complete, hasCalcWarnings, errors);

        // Built after End, so the start, end and elapsed times and the final state are already
        // set.
        var result = new SaveRuntimeJobResult(runtimeJob.NameForLogging, runtimeJob.UniqueName)
        {
            Name = runtimeJob.Name,
            OutputFileName = GetTokenizedOutputFileName(runtimeJob, logger),
            Success = status.Success,
            HasCalcWarnings = hasCalcWarnings,
            StartTime = status.StartTime,
            EndTime = status.EndTime,
            Elapsed = status.Elapsed,
            State = status.State,
            Status = status.Status,
            HasExceptionCell = runtimeJob.Reports.Any(x => x.State.HasExceptionCell),
            ExceptionCellTriggered = runtimeJob.Reports.Any(x => x.State.ExceptionCellTriggered),
            Order = runtimeJob.Order,
            Exceptions = status.Exceptions.ToList(),
            OutputFiles = outputFileNames
        };
        // The reports' calculation error reports, with blank ones left out, are placed one after
        // another under the result's status and exceptions in logreport.txt.
        var calcReport = runtimeJob.Reports.Select(x => x.State.ReportCalcResult?.ErrorsReport).Where(x => !string.IsNullOrWhiteSpace(x)).ToDelimitedList(Environment.NewLine);
        logger.LogItem("Assets", "result.json", result, true);
        logger.LogItem("Assets", "outline.json", outline, true);
        logger.LogItem("Assets", "logreport.txt", $"{result.Status} {result.NameForLogging}{Environment.NewLine}{result.Exceptions.ToDelimitedList(Environment.NewLine)}{Environment.NewLine}{calcReport}", true);
        // The execution references are released only after the result and logs are written.
        runtimeJob.CleanUpExecutionReferences();
        return result;
    }

    /// <summary>
    /// Opens one report workbook, writes its parameters, calculates it and leaves the saved result
    /// in the report's state.
    /// </summary>
    private async Task ExecuteReport(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, StreamFactory streamFactory, IArchiveLogger reportLogger)
    {
        var loadResult = await _sourceReportService.GetReportProvider(runtimeReport.ReportFile.ProviderInstanceId, _pluginServiceProviderHost)
            .LoadReport(streamFactory, runtimeReport.ReportFile);
        var workbook = AsposeUtils.LoadWorkbook(loadResult.Stream);

        // Runs on the loaded workbook before the calculation, so what it writes is part of the
        // calculated result.
        GenerateWorksheetsNewWay(runtimeReport, reportLogger, workbook);

        var calcService = await ReportCalculationService.Create(runtimeJob, _pluginServiceProviderHost);
        // This report's calculation service answers progress requests on the step's status.
        runtimeJob.JobStepStatus.OnRequestProgressReport += calcService.GetProgressReport;
        runtimeReport.State.ReportCalcResult = await calcService.Calculate(workbook, reportLogger, _cancellationToken);
        // Calculation exceptions are logged as warnings; they do not fail the report.
        foreach (var exception in runtimeReport.State.ReportCalcResult.Exceptions)
            reportLogger.LogWarning(exception, exception.Message);

        // Variables read their values from the calculated sheets before any sheet is removed.
        foreach (var runtimeWorksheet in runtimeReport.Worksheets.Where(x => x.State.WorksheetRef != null))
            foreach (var variable in runtimeJob.Variables ?? new())
                variable.ProcessForDistribution(runtimeJob, runtimeReport, runtimeWorksheet, streamFactory);

        // Exception cells are read before any sheet is suppressed, deleted or renamed. Formulas
        // are replaced by values last, just before the workbook is saved.
        CheckExceptionCells(runtimeReport, reportLogger);
        SuppressedWorksheets(workbook, runtimeReport, reportLogger);
        DeleteUnnecessaryWorksheets(runtimeJob, runtimeReport, workbook, reportLogger);
        RenameWorksheets(workbook, runtimeReport, reportLogger);
        SetTabColors(runtimeReport, reportLogger);
        RemoveFormulas(runtimeJob, calcService, workbook);

        runtimeReport.State.OutputFileStream = SaveDestinationWorkbook(workbook, reportLogger, streamFactory);
        // Only a report that got this far without throwing is marked successful.
        runtimeReport.State.Success = true;
    }

    /// <summary>
    /// A report with exception cells is output only when at least one of them reads TRUE.
    /// </summary>
    private static void CheckExceptionCells(RuntimeReportV5 runtimeReport, ILogger logger)
    {
        foreach (var runtimeWorksheet in runtimeReport.Worksheets)
        {
            var metadata = runtimeWorksheet.WorksheetMetadata?.GetMetadata<WorksheetExceptionCellMetadata>();
            // Only an exception cell given as a cell reference with a location counts.
            if (metadata?.ValueType != SelectionTypeEnum.CellReference || string.IsNullOrEmpty(metadata.Location))
                continue;
            runtimeReport.State.HasExceptionCell = true;
            var value = runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(metadata.Location);
            logger.LogDebug($"Exception cell {metadata.Location}={value}");
            // "1" or any casing of "true" triggers the cell; "0", "yes" and an empty cell do not.
            // One triggered cell on any sheet is enough for the whole report.
            if (value == "1" || (bool.TryParse(value, out var flag) && flag))
                runtimeReport.State.ExceptionCellTriggered = true;
        }
        // A report with exception cells, none of them triggered, is left out of the output.
        runtimeReport.State.ExcludeFromOutput = runtimeReport.State.HasExceptionCell && !runtimeReport.State.ExceptionCellTriggered;
    }

    /// <summary>
    /// A sheet whose tab colour is a cell reference takes the colour named in that cell (a colour
    /// name or a hex code such as #333333).
    /// </summary>
    private static void SetTabColors(RuntimeReportV5 runtimeReport, ILogger logger)
    {
        foreach (var runtimeWorksheet in runtimeReport.Worksheets)
        {
            var metadata = runtimeWorksheet.WorksheetMetadata?.GetMetadata<WorksheetTabColorMetadata>();
            if (metadata?.ValueType != SelectionTypeEnum.CellReference || string.IsNullOrEmpty(metadata.Location))
                continue;
            var value = runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(metadata.Location)?.Trim();
            try
            {
                // A blank cell leaves the tab colour as it is; an unreadable value is logged as a
                // warning and does not fail the report.
                if (!string.IsNullOrEmpty(value))
                    runtimeWorksheet.State.WorksheetRef.TabColor = System.Drawing.ColorTranslator.FromHtml(value);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, $"'{value}' in {metadata.Location} is not a colour");
            }
        }
    }

    /// <summary>
    /// Replaces formulas by their values as the job's Excel options ask: all of them, or those of
    /// the data sources (keeping the input formulas).
    /// </summary>
    private static void RemoveFormulas(RuntimeJobV5 runtimeJob, ReportCalculationService calcService, Workbook workbook)
    {
        var mode = runtimeJob.JobMetadata?.GetMetadata<JobExcelMetadata>().ExcelRemoveFormulas ?? RemoveFormulasEnum.None;
        if (mode == RemoveFormulasEnum.None)
            return;
        // RemoveAll takes every formula cell in the workbook. Other modes take the formulas the
        // evaluator knows, with KeepDBS leaving out input formulas. Only cells that still hold a
        // formula, on a sheet still in the workbook, are kept, so cells of deleted sheets are
        // skipped.
        var cells = mode == RemoveFormulasEnum.RemoveAll
            ? workbook.Worksheets.SelectMany(x => x.Cells.Where(c => c.IsFormula))
            : calcService.EvaluatorService.Formulas.GetAllFormulas()
                .Where(x => mode != RemoveFormulasEnum.KeepDBS || !x.IsInputFormula)
                .Select(x => x.Location?.Cell)
                .Where(x => x != null && x.IsFormula && workbook.Worksheets.Contains(x.Worksheet));
        // The cells are collected into a list first, then each formula cell is overwritten with
        // its own calculated value.
        foreach (var cell in cells.ToList())
            cell.PutValue(cell.Value);
    }

    /// <summary>
    /// Builds the job's output files from the saved report workbooks: one workbook holding every
    /// report's sheets in runtime order, and from it each format that the job's output flags ask for.
    /// </summary>
    private GenerateOutputResult GenerateOutput(RuntimeJobV5 runtimeJob, StreamFactory streamFactory, ILogger logger)
    {
        var result = new GenerateOutputResult();
        var reports = runtimeJob.Reports.Where(x => x.State.HasValidOutputFile).ToList();
        // Without a report that saved a workbook, there is no output file at all.
        if (!reports.Any())
            return result;

        // Collation ordering runs first; manual ordering then overrides the places of sheets that
        // give a number.
        if (runtimeJob.CollateParameterNames?.Any() == true)
            runtimeJob.SetWorksheetOrder();
        if (runtimeJob.JobMetadata?.GetMetadata<JobSortOptionsMetadata>().ManualCollation == true)
            SetManualWorksheetOrder(runtimeJob);
        // Maps each sheet's id to its place; ids must be unique, since ToDictionary throws on a
        // duplicate.
        var order = runtimeJob.Reports.SelectMany(x => x.Worksheets)
            .Where(x => x.State.WorksheetId != null)
            .ToDictionary(x => x.State.WorksheetId, x => x.State.RuntimeIndexOrder);

        // The first report's workbook is the base, and the other reports' sheets are appended to
        // it in report order.
        var workbook = AsposeUtils.LoadWorkbook(reports[0].State.OutputFileStream);
        foreach (var report in reports.Skip(1))
            workbook.Combine(AsposeUtils.LoadWorkbook(report.State.OutputFileStream));
        var sheets = workbook.Worksheets.ToList();
        // Sheets without a known id sort last, and OrderBy is stable, so equal places keep their
        // combined order. With places A 2, B 0 and an unknown C, the order is B, A, C.
        var sorted = sheets.OrderBy(x => order.GetValueOrDefault(x.GetRW_WorksheetId() ?? string.Empty, int.MaxValue)).ToList();
        for (var i = 0; i < sorted.Count; i++)
            sorted[i].MoveTo(i);

        // Always built, because the PowerPoint output reads it even when no Excel file is asked
        // for.
        var excelFile = new OutputFile
        {
            Title = runtimeJob.Name,
            FileType = JobStepOutputFileType.Excel,
            OutputFileStream = SaveDestinationWorkbook(workbook, logger, streamFactory)
        };

        var types = runtimeJob.OutputFileType;
        // Excel is output when it is asked for, or when none of PDF, CSV and PowerPoint is; with
        // only PDF set, there is no Excel file.
        if (types.HasFlag(JobStepOutputFileType.Excel) || (types & (JobStepOutputFileType.PDF | JobStepOutputFileType.CSV | JobStepOutputFileType.PowerPoint)) == 0)
            result.Files.Add(excelFile);
        if (types.HasFlag(JobStepOutputFileType.PDF))
        {
            var pdfOptions = runtimeJob.JobMetadata?.GetMetadata<JobPDFOptionsMetadata>() ?? new JobPDFOptionsMetadata();
            // Only visible sheets give pages to the bookmark outline, which is also handed to the
            // merger.
            var pageInfos = workbook.Worksheets.Where(x => x.IsVisible).Select(x => x.GetPrintInfo()).ToList();
            result.Outline = BookmarkOutline.GenerateOutline(runtimeJob.Name, pageInfos);
            var pdfStream = streamFactory.CreateStream();
            workbook.Save(pdfStream, new PdfSaveOptions());
            pdfStream.Rewind();
            Stream pdf = pdfStream;
            // The plain PDF goes through the merger only when page numbers or a cover page are
            // asked for.
            if (pdfOptions.AddPageNumbers || pdfOptions.AddCoverPage)
                pdf = new AsposePdfMerger(streamFactory, logger).MergeDocuments(runtimeJob.Name, new List<Stream> { pdfStream }, pdfOptions.AddPageNumbers, pdfOptions.AddCoverPage, result.Outline);
            result.Files.Add(new OutputFile { Title = runtimeJob.Name, FileType = JobStepOutputFileType.PDF, PageInfos = pageInfos, OutputFileStream = pdf });
        }
        if (types.HasFlag(JobStepOutputFileType.CSV))
        {
            var separator = runtimeJob.JobMetadata?.GetMetadata<JobCSVMetadata>().Separator ?? ",";
            // All visible sheets go into one text. Each row's cells, from column 0 to the sheet's
            // last data column, are joined with the separator (",", when none is set), and rows
            // are joined with newlines.
            var csv = string.Join(Environment.NewLine, workbook.Worksheets.Where(x => x.IsVisible).SelectMany(x =>
                Enumerable.Range(0, x.Cells.MaxDataRow + 1).Select(r => string.Join(separator,
                    Enumerable.Range(0, x.Cells.MaxDataColumn + 1).Select(c => x.Cells[r, c].StringValue)))));
            var csvStream = streamFactory.CreateStream();
            var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            csvStream.Write(bytes, 0, bytes.Length);
            result.Files.Add(new OutputFile { Title = runtimeJob.Name, FileType = JobStepOutputFileType.CSV, OutputFileStream = csvStream });
        }
        if (types.HasFlag(JobStepOutputFileType.PowerPoint))
        {
            // Loaded synchronously, since this method is not async.
            var template = _sourceReportService.GetReportProvider(runtimeJob.PowerPointTemplateFile.ProviderInstanceId, _pluginServiceProviderHost)
                .LoadReport(streamFactory, runtimeJob.PowerPointTemplateFile).GetAwaiter().GetResult();
            var pptOptions = runtimeJob.JobMetadata?.GetMetadata<JobPowerPointOptionsMetadata>() ?? new JobPowerPointOptionsMetadata();
            var pptx = new PowerPointService(streamFactory).CreatePowerPoint(template.Stream, excelFile, pptOptions);
            // With PdfOutput set, the presentation's file is typed as PDF.
            result.Files.Add(new OutputFile { Title = runtimeJob.Name, FileType = pptOptions.PdfOutput ? JobStepOutputFileType.PDF : JobStepOutputFileType.PowerPoint, OutputFileStream = pptx });
            // The PowerPoint service read the Excel stream, so it is rewound for the Excel output.
            excelFile.OutputFileStream.Rewind();
        }

        return result;
    }

    /// <summary>
    /// Manual collation: a sheet whose output order option gives a number (literal, or read from
    /// a cell of the calculated sheet) takes that place in the output.
    /// </summary>
    private static void SetManualWorksheetOrder(RuntimeJobV5 runtimeJob)
    {
        foreach (var runtimeWorksheet in runtimeJob.Reports.SelectMany(x => x.Worksheets).Where(x => x.State.WorksheetRef != null))
        {
            var metadata = runtimeWorksheet.WorksheetMetadata?.GetMetadata<WorksheetOutputOrderMetadata>();
            // The value is a literal or the text of the referenced cell; any other type leaves the
            // sheet's place unchanged.
            var value = metadata?.ValueType == OptionValueTypeEnum.LiteralText ? metadata.LiteralValue
                : metadata?.ValueType == OptionValueTypeEnum.CellReference ? runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(metadata.Location) : null;
            // Values that are not numbers are ignored; a number is cut to an integer, so "2.7"
            // gives place 2.
            if (double.TryParse(value, out var order))
                runtimeWorksheet.State.RuntimeIndexOrder = (int)order;
        }
    }

    /// <summary>
    /// Each destination of the job gets a distributor whose details are recorded; a run held for
    /// delivery stops there (ReleaseReports sends it later), other runs send the files.
    /// </summary>
    private async Task DistributeRuntimeJob(JobInfoConfiguration jobConfiguration, RuntimeJobV5 runtimeJob, List<ISendFile> files, StreamFactory streamFactory, TempFileService tempFileService, IArchiveLogger logger, List<Exception> errors)
    {
        // One token replacer serves every destination of the step.
        var tokenReplacer = new TokenReplacerV5(runtimeJob.JobPath, runtimeJob.Variables ?? new(), logger);
        foreach (var destinationType in runtimeJob.DestinationTypes ?? new List<string>())
        {
            _cancellationToken.CheckCancel();
            try
            {
                using var distributor = _pluginServiceProviderHost.CreateDistributor(destinationType, runtimeJob.GetDistributorMetadata());
                // Tokens are replaced before the details are recorded, so the recorded details
                // carry the replaced values that a later release reuses.
                distributor.ExecuteTokenizer(tokenReplacer);
                var details = distributor.GetDistributionDetails();
                var detailsPath = $"Distribution/{details.DistributorId}";
                logger.LogItem(detailsPath, "distribution_details.json", details, true);
                // Each image stream is stored beside the details as "{key}.png".
                foreach (var (key, stream) in details.ImageStreams ?? new Dictionary<string, Stream>())
                    logger.LogItem(detailsPath + "/Streams", key + ".png", stream, true);

                // A held run only records the details; ReleaseReports later rebuilds the
                // distributor from them and sends.
                if (!jobConfiguration.HoldForDelivery)
                    await Distribute(distributor, runtimeJob, files, streamFactory, tempFileService, logger);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failing destination is recorded and the next one still runs; cancellation is
                // not caught here and leaves the step.
                errors.Add(e);
            }
        }
    }

    private async Task Distribute(IDistributor distributor, RuntimeJobV5 runtimeJob, List<ISendFile> files, StreamFactory streamFactory, TempFileService tempFileService, IArchiveLogger logger)
    {
        var entry = new DistributionLogEntry { DistributorId = distributor.ID, Details = distributor.Name };
        try
        {
            // Every distributor reads the files from the start, since the one before it may have
            // read them to their end.
            files.ForEach(x => x.SourceStream.Rewind());
            var combine = distributor is IEmailDistributor { CombineEmails: true };
            // E-mails that combine files are built on the run-wide streams and temp files, which
            // stay open until the deferred e-mails are sent.
            await distributor.Distribute(combine ? _runStreams : streamFactory, combine ? _runTempFiles : tempFileService, runtimeJob, files, logger, _cancellationToken);
            // Distributors left holding deferred e-mails are collected under a lock, since steps
            // run in parallel.
            if (distributor is IEmailDistributor { HasDeferredEmails: true } email)
                lock (_deferredEmails)
                    _deferredEmails.Add(email);
            entry.Success = true;
        }
        catch (Exception e)
        {
            entry.ErrorMessage = e.Message;
            entry.ErrorDetails = e.MakeErrorDetails();
            // The error is rethrown to the caller, and the history entry is written in either
            // case.
            throw;
        }
        finally
        {
            logger.LogItem($"Distribution/{distributor.ID}", "distribution_history.json", entry, true);
        }
    }

    private async Task SendDeferredEmails(ILogger logger, List<Exception> errors)
    {
        // Every distributor is offered every deferred one, itself included, to combine with; those
        // still holding e-mails afterwards send them.
        foreach (var email in _deferredEmails)
            foreach (var other in _deferredEmails)
                email.Combine(other);
        foreach (var email in _deferredEmails.Where(x => x.HasDeferredEmails))
        {
            try
            {
                await email.SendDeferredEmails(logger, _runStreams, _cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed send is counted as a run error, and the other distributors still send.
                errors.Add(e);
            }
        }
        // Emptied so the next run on this instance starts without leftovers.
        _deferredEmails.Clear();
    }

    /// <summary>
    /// Archives are made by the zip service of this runtime.
    /// </summary>
    private IZipService GetZipService(StreamFactory streamFactory, TempFileService tempFileService)
    {
        return new NativeZipService(streamFactory);
    }

    /// <summary>
    /// The job's output file name with its variables replaced; a blank name falls back to the job
    /// name.
    /// </summary>
    private string GetTokenizedOutputFileName(RuntimeJobV5 job, ILogger logger)
    {
        // Tokens are replaced with the same job path and variables as in distribution.
        var name = new TokenReplacerV5(job.JobPath, job.Variables ?? new(), logger).TokenizeFileName(job.OutputFileName);
        return string.IsNullOrWhiteSpace(name) ? Utility.MakeValidFilename(job.Name) : name;
    }
}
