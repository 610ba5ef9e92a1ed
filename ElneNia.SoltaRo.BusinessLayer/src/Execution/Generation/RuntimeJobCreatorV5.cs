/*
 * Turns a stored job definition into a flat list of runtime jobs ready to run. CreateRuntimeJobs
 * adjusts and checks the job, verifies its report files and burst-set contacts, then calls
 * CreateJobSteps once per burst set. CreateJobSteps merges trigger and burst overrides into the
 * job parameters and expands cycle and repeater parameters into combinations, with one runtime job
 * per combination. CreateJobStep resolves parameter references and builds the RuntimeJobV5, and
 * CreateWorksheets expands each worksheet over its mapped parameter values. The _now field is set
 * in CreateRuntimeJobs and read in CreateJobStep, so steps must be built through
 * CreateRuntimeJobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Distributor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation;

public class RuntimeJobCreatorV5 : IRuntimeJobCreatorV5
{
    private readonly IGlobalVariableRepositoryService _globalVariableService;
    private readonly ISettingsRepositoryService _settingsService;
    private readonly IPluginServiceProviderHostFactoryRw _pluginServiceProviderHostFactory;
    private readonly IVariableService _variableService;
    private readonly IContactService _contactService;
    private readonly ISourceReportService _sourceReportService;
    private readonly ILogger _logger;
    /// <summary>
    /// Timestamp shared by every step of one CreateRuntimeJobs call; it is written once per call
    /// and read by CreateJobStep.
    /// </summary>
    private DateTime _now;
    /// <summary>
    /// When set, replaces DateTime.Now as the base time for all steps built by the next
    /// CreateRuntimeJobs call.
    /// </summary>
    public DateTime? OverrideNow { get; set; }

    public RuntimeJobCreatorV5(IContactService contactService, ISourceReportService sourceReportService, IGlobalVariableRepositoryService globalVariableService, ISettingsRepositoryService settingsService, IPluginServiceProviderHostFactoryRw pluginServiceProviderHostFactory,
        IVariableService variableService, ILogger logger)
    {
        _contactService = contactService;
        _sourceReportService = sourceReportService;
        _globalVariableService = globalVariableService;
        _settingsService = settingsService;
        _pluginServiceProviderHostFactory = pluginServiceProviderHostFactory;
        _variableService = variableService;
        _logger = logger;
    }

    /// <summary>
    /// Mutates the passed jobModelRw (destinations, output type, file name, metadata) before any
    /// step is built. Each step then gets its own Clone() of that adjusted model. Exceptions from
    /// validation, report verification or contact lookup stop the whole call.
    /// </summary>
    public async Task<List<RuntimeJobV5>> CreateRuntimeJobs(JobModelRw jobModelRw, List<JobParameterOverrideModel> triggerParameterOverrides = null, bool isQATestRun = false, bool isDataCollection = false)
    {
        // A missing global variable service gives an empty list rather than a null, so steps
        // always receive a list.
        var globalVariables = _globalVariableService?.GetGlobalVariables() ?? new List<GlobalVariableItem>();
        // One plugin host serves every burst set and step in this call, and it is disposed only
        // after all steps have been built.
        using var pluginServiceProviderHost = _pluginServiceProviderHostFactory.GetPluginServiceProviderHost();
        // Data collection forces Excel output to the data collection distributor, strips formulas,
        // drops additional files and disables zipping, whatever the job stored.
        if (isDataCollection)
        {
            jobModelRw.DestinationTypes = new List<string>() { DataCollectionDistributor.DistributorID };
            jobModelRw.OutputFileType = JobStepOutputFileType.Excel;
            jobModelRw.GetMetadata<JobExcelMetadata>().ExcelRemoveFormulas = RemoveFormulasEnum.RemoveAll;
            jobModelRw.GetMetadata<JobFileDistributionMetadata>().AdditionalFiles.Clear();
            jobModelRw.GetMetadata<JobFileDistributionMetadata>().ZipOutput = false;
        }

        // Null or empty output names fall back to the job name, so a job named "Sales" writes a
        // file named "Sales".
        if (string.IsNullOrEmpty(jobModelRw.OutputFileName))
        {
            jobModelRw.OutputFileName = jobModelRw.Name;
        }

        // OutputFileType is tested with HasFlag, so any combination that includes PowerPoint needs
        // a template.
        if (jobModelRw.OutputFileType.HasFlag(JobStepOutputFileType.PowerPoint) && jobModelRw.PowerPointTemplateFile is null)
        {
            throw new Exception($"Job '{jobModelRw.Name}' is missing the PowerPoint template");
        }

        if (jobModelRw.Reports.Count == 0)
        {
            throw new Exception($"Job '{jobModelRw.Name}' doesn't have any source reports.");
        }

        // Every report file is located and verified before parameters or burst sets are read; an
        // exception from VerifyReport ends the call.
        foreach (var mapping in jobModelRw.Reports)
        {
            var reportProvider = _sourceReportService.GetReportProvider(mapping.File.ProviderInstanceId, pluginServiceProviderHost);
            reportProvider.GetOpenFileNetworkPath(mapping.File);
            await reportProvider.VerifyReport(mapping.File);
        }

        // create dynamic reports
        await jobModelRw.SyncReportWorksheets(_sourceReportService, pluginServiceProviderHost);


        // Reports are synced first, so burst sets are read from the updated report worksheets.
        var burstSets = await jobModelRw.GetBurstSets(pluginServiceProviderHost, _sourceReportService, _contactService);

        // Contacts are looked up up front, so an unknown contact fails the whole job before any
        // step exists, with the contact id in the message.
        foreach (var burstSet in burstSets)
        {
            try
            {
                if (!string.IsNullOrEmpty(burstSet.ContactId))
                {
                    _contactService.GetContact(burstSet.ContactId);
                }
            }
            catch (Exception e)
            {
                throw new Exception($"Burst set has an invalid contact '{burstSet.ContactId}'", e);
            }
        }

        // Fixed here, after validation, so every step across all burst sets shares the same
        // timestamp.
        _now = OverrideNow ?? DateTime.Now;
        var burstParameterNames = jobModelRw.GetBurstParameterNames();
        // EntryIndex is 1-based: three burst sets become entries 1, 2 and 3, and these numbers
        // appear as "#1" and so on in the log names.
        var burstJobManifestList = burstSets
            .Select((x, idx) => new BurstSetModel(x, burstParameterNames, idx + 1))
            .ToList();
        // With no burst sets, one empty set with EntryIndex 1 is used, so the job still yields at
        // least one step and has no contact.
        if (burstJobManifestList.Count == 0)
        {
            burstJobManifestList = new List<BurstSetModel>() { new BurstSetModel() { EntryIndex = 1 } };
        }

        // Burst sets are processed one after another and their steps are concatenated in burst-set
        // order.
        var jobStepTasks = await burstJobManifestList
            .ToAsyncEnumerable()
            .SelectManyAwait(async x => (await CreateJobSteps(jobModelRw, x, triggerParameterOverrides, pluginServiceProviderHost, globalVariables, isQATestRun, isDataCollection)).ToAsyncEnumerable())
            .ToListAsync();

        return jobStepTasks;
    }

    /// <summary>
    /// Builds the runtime jobs for one burst set. It applies overrides to the parameters, then
    /// either expands cycle and repeater parameters into one step per combination or builds a
    /// single step from the merged parameters.
    /// </summary>
    private async Task<List<RuntimeJobV5>> CreateJobSteps(JobModelRw jobModelRw, BurstSetModel burstSet, List<JobParameterOverrideModel> triggerParameterOverrides,
        IPluginServiceProviderHostRw pluginServiceProviderHost,
        List<GlobalVariableItem> globalVariables, bool isQATestRun, bool isDataCollection)
    {
        // A null contact means the step has no contact metadata or contact save model.
        var contactModel = string.IsNullOrEmpty(burstSet.ContactId) ? null : _contactService.GetContact(burstSet.ContactId);
        // Clone() is called per parameter for each burst set, and all overrides below are applied
        // to this cloned list.
        var jobParameters = jobModelRw.GetJobParameters()
            .Select(x => x.Clone())
            .ToList();

        // A null override list is treated as empty; overrides without a value are ignored rather
        // than clearing a parameter.
        var triggerOverrideParams = (triggerParameterOverrides ?? new List<JobParameterOverrideModel>())
            .Where(x => x.Value.HasValue)
            .Cast<IParameterValue>()
            .ToList();

        var burstSetOverrideParams =
            burstSet
            .GetParameters()
            .Where(x => x.Value.HasValue)
            .ToList();

        // resolve relative date values
        jobParameters
            .Select(x => x.Value)
            .ToList()
            .ForEach(x =>
            {
                // Contact metadata is null when the burst set has no contact.
                x.SetMetadata(jobModelRw.GetMetadata(), contactModel?.GetMetadata());
            });

        // Burst values get the same metadata, so relative dates in them resolve against the same
        // job and contact.
        burstSetOverrideParams
            .Select(x => x.Value)
            .ToList()
            .ForEach(x => x.SetMetadata(jobModelRw.GetMetadata(), contactModel?.GetMetadata()));
        // set PLUGIN overrides
        foreach (var overrideParam in triggerOverrideParams)
        {
            // Names are matched with string.Equals, which is ordinal and case-sensitive. An
            // override with no matching parameter is appended as a new parameter.
            var matchedParam = jobParameters.FirstOrDefault(p => p.Name.Equals(overrideParam.Name));
            if (matchedParam is not null)
            {
                matchedParam.Value = await matchedParam.Value.OverriddenBy(pluginServiceProviderHost, overrideParam.Value);
            }
            else
            {
                jobParameters.Add(new JobParameterModel(overrideParam.Name, overrideParam.Value));
            }
        }

        // set BURST overrides
        foreach (var overrideParam in burstSetOverrideParams)
        {
            var matchedParam = jobParameters.FirstOrDefault(p => p.Name.Equals(overrideParam.Name));
            if (matchedParam is not null)
            {
                matchedParam.Value = await matchedParam.Value.OverriddenBy(pluginServiceProviderHost, overrideParam.Value);
            }
            else
            {
                jobParameters.Add(new JobParameterModel(overrideParam.Name, overrideParam.Value));
            }
        }

        // set BURST overrides
        foreach (var overrideParam in burstSetOverrideParams)
        {
            var matchedParam = jobParameters.FirstOrDefault(p => p.Name.Equals(overrideParam.Name));
            if (matchedParam is not null)
            {
                matchedParam.Value = await matchedParam.Value.OverriddenBy(pluginServiceProviderHost, overrideParam.Value);
            }
            else
            {
                jobParameters.Add(new JobParameterModel(overrideParam.Name, overrideParam.Value));
            }
        }

        // The parameter named by a repeater's RepeatParameter is switched to RepeatDistinct; a
        // repeater naming no existing parameter changes nothing.
        jobParameters
            .Where(x => x.Value.IsRepeater)
            .Select(x => x.Value as IRepeaterParameterValueModel)
            .ToList()
            .ForEach(x =>
            {
                var repeatedValueSource = jobParameters.FirstOrDefault(y => y.Name == x.RepeatParameter);

                if (repeatedValueSource is not null)
                {
                    repeatedValueSource.ReplicationMode = ReplicationModeType.RepeatDistinct;
                }
            });


        // Repeaters count as cycle parameters even when their ReplicationMode is not
        // CyclePermutation.
        var cycleParameters = jobParameters
            .Where(x => (x.ReplicationMode == ReplicationModeType.CyclePermutation) || x.Value.IsRepeater)
            .ToList();

        // Only parameters free of references can be used to resolve others, so a chain of
        // references is resolved at most one level here.
        var parametersAvailableForResolution = jobParameters
            .Where(x => !x.Value.ContainsParameterReferences())
            .OfType<IParameterValue>()
            .ToList();

        // Repeaters must be fully resolved at this point, or the job fails. Other cycle parameters
        // may keep references, which CreateJobStep resolves again per combination.
        foreach (var p in cycleParameters)
        {
            if (p.Value.ContainsParameterReferences())
            {
                await p.Value.ResolveParameterReferences(pluginServiceProviderHost, parametersAvailableForResolution);

                if (p.Value.IsRepeater && p.Value.ContainsParameterReferences())
                {
                    throw new Exception($"Parameter '{p.Name}' contains an unresolved reference to another parameter");
                }
            }
        }

        if (cycleParameters.Any())
        {
            var nonCycleParameters = jobParameters
                .Except(cycleParameters)
                .ToList();

            // Each cycle parameter becomes a list of single-item JobParameterModels, one per cycle
            // item, using the non-cycle parameters as context.
            var cycleParamValues = await cycleParameters
                .ToAsyncEnumerable()
                .SelectAwait(async param => (await param.Value.GetCycleJobItems(pluginServiceProviderHost, nonCycleParameters.ToList<IParameterValue>())).Select(x => new JobParameterModel(param.Name, x)).ToList())
                .ToListAsync();

            // Combines one item from each cycle parameter's list and appends clones of all
            // non-cycle parameters. For example, Region with 2 items and Month with 3 gives 6
            // lists, each with one Region, one Month and its own copies of the rest.
            var parameterLists = cycleParamValues.Cartesian()
                .Select(x => x
                    .Select(y => y.Clone())
                    .Concat(nonCycleParameters.Select(y => y.Clone()))
                    .ToList())
                .ToList();

            foreach (var paramList in parameterLists)
            {
                // In each combination, the repeater's source parameter is narrowed to a one-item
                // list holding the repeater's current value, so that step uses just that value.
                foreach (var param in paramList.Where(x => x.Value is RepeaterListValueModel).ToList())
                {
                    var repeaterSource = param.Value as RepeaterListValueModel;
                    var newParam = paramList.FirstOrDefault(x => x.Name == repeaterSource.SourceParameter);
                    if (newParam is not null)
                    {
                        newParam.Value = new ListValueModel(new List<string>() { repeaterSource.RepeaterValue });
                    }

                }
            }

            // Repeaters are excluded here because their values are added to the log name
            // separately below.
            var cycleParameterNames = jobParameters
                .Where(x => x.ReplicationMode == ReplicationModeType.CyclePermutation && !x.Value.IsRepeater)
                .Select(x => x.Name)
                .ToList();

            var repeatedParameterNames = jobParameters
                .Where(x => x.Value is IRepeaterParameterValueModel)
                .Select(x => x.Name)
                .ToList();

            var runtimeSteps = new List<RuntimeJobV5>();
            int ctr = 1;
            foreach (var parameterList in parameterLists)
            {
                // Log label parts: the display items of each cycle parameter joined by ", ",
                // followed by the current repeater values.
                List<string> repeatingParamsLogList = await parameterList.Where(x => cycleParameterNames.Contains(x.Name))
                    .ToAsyncEnumerable()
                    .SelectAwait(async x => (await x.Value.GetDisplayItems(pluginServiceProviderHost)).ToDelimitedList(", "))
                    .ToListAsync();

                parameterList
                    .Where(x => repeatedParameterNames.Contains(x.Name))
                    .Select(x => x.Value as RepeaterListValueModel)
                    .Where(x => x is not null)
                    .ToList()
                    .ForEach(x => repeatingParamsLogList.Add(x.RepeaterValue));

                // Example: burst set 2 with Region "North" and Month "Mar" gives "#2 North Mar",
                // and " - " plus the contact name is appended when a contact exists.
                var nameForLogging = $"#{burstSet.EntryIndex} {repeatingParamsLogList.ToDelimitedList(" ")}";
                if (contactModel is not null)
                {
                    nameForLogging = nameForLogging + " - " + contactModel.Name;
                }

                // Each step gets a fresh clone of the job, because CreateJobStep writes metadata
                // and updates dynamic reports on the job it receives.
                var step = await CreateJobStep(jobModelRw.Clone(), contactModel, parameterList, nameForLogging, pluginServiceProviderHost,
                    globalVariables, isQATestRun, isDataCollection);
                step.BurstSetEntryIndex = burstSet.EntryIndex;

                runtimeSteps.Add(step);
                ctr++;
            }
            return runtimeSteps;
        }

        // Single-step path: the log name comes from burstable parameters. No display items skips a
        // parameter, one item shows that item, and several show the name and count, e.g. "Region
        // (3)".
        var parametersLogList = await jobParameters
           .Where(x => x.AllowForBursting)
            .ToAsyncEnumerable()
            .SelectAwait(async x =>
            {
                var displays = await x.Value.GetDisplayItems(pluginServiceProviderHost);

                if (displays.Count == 0)
                {
                    return null;
                }
                if (displays.Count == 1)
                {
                    return displays.First();
                }


                return $"{x.Name} ({displays.Count})";
            })
            .Where(x => x is not null)
            .ToListAsync();

        var nameForLoggingSingleJob = parametersLogList.ToDelimitedList(", ");

        // When no burstable parameter contributes text, the job name is used instead.
        if (string.IsNullOrEmpty(nameForLoggingSingleJob))
        {
            nameForLoggingSingleJob = jobModelRw.Name;
        }

        var singleJobNameForJobLog = contactModel is not null
            ? $"#{burstSet.EntryIndex} {contactModel.Name} - {nameForLoggingSingleJob}"
            : $"#{burstSet.EntryIndex} {nameForLoggingSingleJob}";
        var cmd = await CreateJobStep(jobModelRw.Clone(), contactModel, jobParameters, singleJobNameForJobLog, pluginServiceProviderHost, globalVariables, isQATestRun, isDataCollection);
        cmd.BurstSetEntryIndex = burstSet.EntryIndex;

        return new List<RuntimeJobV5>() { cmd };

    }

    /// <summary>
    /// Builds one runtime job from a cloned job and one set of parameters. It resolves references,
    /// converts the parameters to runtime values, applies the QA date override, refreshes dynamic
    /// reports, and expands the worksheets of each report.
    /// </summary>
    private async Task<RuntimeJobV5> CreateJobStep(JobModelRw job, ContactModel contact, List<JobParameterModel> jobParameters,
        string nameForLogging,
        IPluginServiceProviderHostRw pluginServiceProviderHost,
        List<GlobalVariableItem> globalVariables, bool isQATestRun, bool isDataCollection)
    {
        // A second resolution pass, scoped to this step's parameter set, so references left by
        // CreateJobSteps resolve against per-combination values.
        var parametersAvailableForResolution = jobParameters
            .Where(x => !x.Value.ContainsParameterReferences())
            .OfType<IParameterValue>()
            .ToList();
        foreach (var param in jobParameters)
        {
            await param.Value.ResolveParameterReferences(pluginServiceProviderHost, parametersAvailableForResolution);
        }

        // Parameters with no items are dropped, so worksheet mappings for them are skipped later
        // because HasValues returns false.
        var runtimeJobStepParameters = await jobParameters
            .ToAsyncEnumerable()
            .SelectAwait(async x =>
            {
                return new RuntimeParameterValueV5()
                {
                    Name = x.Name,
                    CustomPropertyLocation = await x.Value.GetCustomDocumentProperty(pluginServiceProviderHost),
                    Values = await x.Value.GetItems(pluginServiceProviderHost),
                    Displays = await x.Value.GetDisplayItems(pluginServiceProviderHost)
                };
            })
            .Where(x => x.Values.Any())
            .ToListAsync();

        // The shared _now is used unless this is a QA test run whose test metadata carries an
        // override date.
        var nowOverride = _now;
        var jobTestMetadata = job.GetMetadata<JobTestMetadata>();
        // Written on every step, so a normal run stores false even if the stored job had the flag
        // set.
        jobTestMetadata.IsQATestRun = isQATestRun;
        if (isQATestRun)
        {
            if (jobTestMetadata.OverrideDateTime is not null)
            {
                nowOverride = jobTestMetadata.OverrideDateTime.Value;
                // this causes the SharedPluginMetadata OverrideDateTime and IsQATestRun to be set for the worksheet output processing
                job.GetMetadata<SharedPluginMetadata>().Properties["OverrideDateTime"] = jobTestMetadata.OverrideDateTime?.ToString();
                job.GetMetadata<SharedPluginMetadata>().Properties["IsQATestRun"] = isQATestRun.ToString();
            }
        }

        // Dynamic reports are updated with this step's runtime values before job.Reports is read
        // below.
        await job.UpdateDynamicReports(_sourceReportService, pluginServiceProviderHost, runtimeJobStepParameters);
        // CollateParameterNames comes from the job's own parameters, not this step's runtime list.
        // The ToDictionary calls throw if two reports or two worksheets share an id.
        var result = new RuntimeJobV5(nameForLogging, runtimeJobStepParameters, globalVariables)
        {
            Name = job.Name,

            Now = nowOverride,
            JobType = isDataCollection ? JobTypeEnum.DataCollection : JobTypeEnum.QueMatic,
            JobPath = job.PathParts.ToDelimitedList(@"\"),
            JobMetadata = job.GetMetadata(),
            ContactMetadata = contact?.GetMetadata(),
            OutputFileType = job.OutputFileType,
            OutputFileName = job.OutputFileName,
            DestinationTypes = job.DestinationTypes,
            PowerPointTemplateFile = job.PowerPointTemplateFile,
            SaveDistributorMetadata = job.DistributorMetadata.GetSaveModel(),
            Variables = job.GetUsedVariables(_variableService),
            ReportIdMap = job.Reports.ToDictionary(x => x.Id, x => x.Name),
            SheetIdMap = job.Reports.SelectMany(x => x.Worksheets).ToDictionary(x => x.Id, x => x.Name),
            CollateParameterNames = job.GetJobParameters().Where(x => x.CollateWorksheets).Select(x => x.Name).ToList(),
            SaveJobModelRw = (SaveJobModelRw) job.ToSaveModel(),
            SaveContactModel = contact?.ToSaveModel()
        };

        var allJobWorksheets = job.GetWorksheets();
        foreach (var mapping in job.Reports)
        {
            var worksheets = new List<RuntimeWorksheetV5>();
            foreach (var worksheetModel in mapping.Worksheets)
            {
                // The worksheet's position across the whole job times 10000. For example, the
                // third worksheet (index 2) starts at 20000 and its expansions take 20000, 20001
                // and so on. A worksheet not found by IndexOf starts at -10000.
                var baseOrderIndex = (allJobWorksheets.IndexOf(worksheetModel) * 10000);
                List<RuntimeWorksheetV5> mappings = CreateWorksheets(worksheetModel, runtimeJobStepParameters, baseOrderIndex);
                worksheets.AddRange(mappings);
            }

            // Reports whose worksheets produced nothing are left out, and the numeric prefix
            // counts only added reports, e.g. "1-Sales" then "2-Costs".
            if (worksheets.Any())
            {
                var index = $"{1 + result.Reports.Count}-{mapping.Name}";
                result.Reports.Add(new RuntimeReportV5(index, worksheets) { Name = mapping.Name, ReportFile = mapping.File });
            }
        }

        return result;
    }

    /// <summary>
    /// Expands one worksheet into one RuntimeWorksheetV5 per combination of its mapped parameter
    /// values, ordered from baseOrderIndex upward.
    /// </summary>
    private List<RuntimeWorksheetV5> CreateWorksheets(WorksheetModel worksheetModel, List<RuntimeParameterValueV5> runtimeJobStepParameters, int baseOrderIndex)
    {
        // Only mappings with a non-empty runtime value are kept. paramMappings, paramValues,
        // displayValues and names are aligned by position v.
        var paramMappings = worksheetModel.GetParameters()
            .Where(param => this.HasValues(runtimeJobStepParameters, param))
            .ToList();

        // params
        var paramValues = paramMappings.Select(param => this.GetValues(runtimeJobStepParameters, param)).ToList();

        // displays
        var displayValues = paramMappings.Select(param => this.GetDisplays(runtimeJobStepParameters, param)).ToList();

        // names
        var names = paramMappings.Select(param => this.GetSourceProperty(runtimeJobStepParameters, param)).ToList();

        // cartesian params
        var parameterLists = paramValues.Cartesian().Select(x => x.ToList()).ToList();
        // Built in the same order as parameterLists, so displayLists[i] pairs with
        // parameterLists[i] when each parameter has as many displays as values.
        var displayLists = displayValues.Cartesian().Select(x => x.ToList()).ToList();

        var result = new List<RuntimeWorksheetV5>();
        // When the product yields no lists, one worksheet with no parameters is still emitted at
        // baseOrderIndex.
        if (!parameterLists.Any())
        {
            result.Add(new RuntimeWorksheetV5(new List<RuntimeReportParameterV5>(), baseOrderIndex)
            {
                SourceSheetName = worksheetModel.Name,
                Included = worksheetModel.Included,
                WorksheetMetadata = worksheetModel.GetMetadata()
            });
        }
        else
        {
            for (int i = 0; i < parameterLists.Count; i++)
            {
                var values = parameterLists[i];
                var displays = displayLists[i];

                var parameters = new List<RuntimeReportParameterV5>();
                for (int v = 0; v < values.Count; v++)
                {
                    var parameterMapping = paramMappings[v];
                    // A pipe in both location and value splits one mapping across cells. For
                    // example, location "A1|B1" with value "x|y" and display "X|Y" gives Name_0 at
                    // A1 and Name_1 at B1, plus a location-less Name with value "x, y".
                    if (parameterMapping.Location != null && parameterMapping.Location.Contains("|") && values[v].Contains("|"))
                    {
                        var locs = parameterMapping.Location.Split('|');
                        var vals = values[v].Split('|');
                        var dispays = displays[v].Split('|');
                        // When the three split counts differ, no parameter at all is added for
                        // this mapping.
                        if (locs.Length == vals.Length && locs.Length == dispays.Length)
                        {
                            for (int j = 0; j < locs.Length; j++)
                            {
                                parameters.Add(new RuntimeReportParameterV5()
                                {
                                    Name = $"{parameterMapping.Name}_{j}",
                                    WorksheetLocation = locs[j],
                                    CustomPropertyLocation = "",
                                    Value = vals[j],
                                    Display = dispays[j]
                                });
                            }

                            parameters.Add(new RuntimeReportParameterV5()
                            {
                                Name = parameterMapping.Name,
                                WorksheetLocation = null,
                                CustomPropertyLocation = null,
                                Value = vals.ToDelimitedList(", "),
                                Display = vals.ToDelimitedList(", ")
                            });
                        }
                    }
                    else
                    {
                        // SourceIsList is true only when the runtime parameter has more than one
                        // value; if no runtime parameter matches, the comparison on null yields
                        // false.
                        parameters.Add(new RuntimeReportParameterV5()
                        {
                            Name = parameterMapping.Name,
                            WorksheetLocation = parameterMapping.Location,
                            CustomPropertyLocation = names[v],
                            Value = values[v],
                            Display = displays[v],
                            SourceIsList = runtimeJobStepParameters.FirstOrDefault(x => x.Name == parameterMapping.Name)?.Values.Count > 1
                        });
                    }
                }


                // Each combination gets the next order index after baseOrderIndex, keeping
                // combination order within the worksheet.
                result.Add(new RuntimeWorksheetV5(parameters, baseOrderIndex + i)
                {
                    SourceSheetName = worksheetModel.Name,
                    Included = worksheetModel.Included,
                    WorksheetMetadata = worksheetModel.GetMetadata()
                });
            }
        }

        return result;
    }

    /// <summary>
    /// False when the name has no runtime parameter or that parameter has no values, which
    /// CreateWorksheets uses to skip the mapping.
    /// </summary>
    private bool HasValues(List<RuntimeParameterValueV5> runtimeJobStepParameters, WorksheetParameterModel param)
    {
        var paramVal = runtimeJobStepParameters.FirstOrDefault(x => x.Name == param.Name);
        if (paramVal is null)
        {
            return false;
        }

        return paramVal.Values.Any();
    }

    private List<string> GetValues(List<RuntimeParameterValueV5> runtimeJobStepParameters, WorksheetParameterModel param)
    {
        // Falls back to an empty list when no runtime parameter has this name.
        return runtimeJobStepParameters.FirstOrDefault(x => x.Name == param.Name)?.Values ?? new List<string>();
    }

    private List<string> GetDisplays(List<RuntimeParameterValueV5> runtimeJobStepParameters, WorksheetParameterModel param)
    {
        // Falls back to an empty list when no runtime parameter has this name.
        return runtimeJobStepParameters.FirstOrDefault(x => x.Name == param.Name)?.Displays ?? new List<string>();
    }

    private string GetSourceProperty(List<RuntimeParameterValueV5> runtimeJobStepParameters, WorksheetParameterModel param)
    {
        // Gives an empty string when the parameter is missing or has no custom property location.
        return runtimeJobStepParameters.FirstOrDefault(x => x.Name == param.Name)?.CustomPropertyLocation ?? string.Empty;
    }
}
