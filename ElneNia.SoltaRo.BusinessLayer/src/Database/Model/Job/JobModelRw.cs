/*
 * Holds an editable job loaded from a SaveJobModelRw and turns it back into one through
 * ToSaveModel. The job is made of reports, an ordered list of worksheet ids, stored parameter
 * settings, serializable metadata and distributor settings. The worksheet order list is kept
 * separately from the reports' own worksheets, and EnforceValidWorksheetList reconciles the two
 * whenever worksheets are read, set or a report is removed. Parameter names are gathered from
 * worksheets and from the stored list, and GetJobParameter creates missing entries on demand, so
 * several reads also add parameters. Synchronous access goes through _lock, and the two async
 * report-reload methods are serialized against each other with _semaphoreSlim.
 */
using System.Text.RegularExpressions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;

public class JobModelRw : IProjectModelRw
{
    #region Members Variables

    // Private Members
    private readonly SerializableMetadataModel _serializableMetadata;
    private readonly List<ReportModel> _reports;
    /// <summary>
    /// Ordered worksheet ids that set the job's worksheet order. Between reconciliations it can
    /// hold ids that no report still has, or be missing ids that a report does have.
    /// </summary>
    private readonly List<string> _worksheets;
    /// <summary>
    /// Stored parameter settings. Names can also come only from worksheets, and a worksheet-only
    /// name gets an entry here once GetJobParameter is called for it.
    /// </summary>
    private readonly List<JobParameterModel> _parameters;
    /// <summary>
    /// Guards the lists and the metadata for synchronous callers. Monitor locks are reentrant, so
    /// GetWorksheets and ToSaveModel can call EnforceValidWorksheetList and GetJobParameter, which
    /// lock again, on the same thread.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// A count of one lets only one of SyncReportWorksheets and UpdateDynamicReports run at a time.
    /// A lock statement cannot span an await, which is why these methods use a semaphore.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    #endregion

    #region Properties

    // Public Properties
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Set in the constructor by joining PathParts with " &gt;&gt; ", and PathId uses "/".
    /// Assigning PathParts later does not recompute either value.
    /// </summary>
    public string Path { get; private set; }

    public string PathId { get; private set; }

    public JobTypeEnum Type => JobTypeEnum.Job;

    public List<string> PathParts { get; set; }

    public string Etag { get; set; }

    public string ParentId { get; set; }

    /// <summary>
    /// The wrapper stops callers from adding or removing reports, but the ReportModel objects are
    /// the live ones. VerifyReportProviders, for example, edits their File in place.
    /// </summary>
    public IReadOnlyCollection<ReportModel> Reports => _reports.AsReadOnly();

    public PropertyStorage DistributorMetadata { get;}

    public string OutputFileName { get; set; }

    public SourceFileDescriptor PowerPointTemplateFile { get; set; }

    public List<string> DestinationTypes { get; set; }

    public JobStepOutputFileType OutputFileType { get; set; }

    public BurstModeOptionEnum BurstMode { get; set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Throws ArgumentException for any save model that is not a SaveJobModelRw. Lists are copied
    /// and the metadata is cloned, so later edits here do not touch the source model's collections.
    /// A null pathParts becomes an empty list, which gives an empty Path and PathId.
    /// </summary>
    public JobModelRw(ISaveProjectModelRw saveProjectModelRw, List<string> pathParts)
    {
        if (saveProjectModelRw is not SaveJobModelRw saveJobModel)
        {
            throw new ArgumentException("saveJobModel must be of type SaveJobModel");
        }

        Id = saveJobModel.Id;
        Name = saveJobModel.Name;
        DistributorMetadata = new PropertyStorage(saveJobModel.DistributorMetadata);
        OutputFileName = saveJobModel.OutputFileName;
        PowerPointTemplateFile = saveJobModel.PowerPointTemplateFile;
        // ToSaveModel hands this list to the save model by reference, so the copy made here is the
        // only point where the two are separated.
        DestinationTypes = saveJobModel.DestinationTypes.ToList();
        OutputFileType = saveJobModel.OutputFileType;
        BurstMode = saveJobModel.BurstMode;
        _serializableMetadata = saveJobModel.Metadata.Clone();
        _reports = saveJobModel.Reports.Select(x => new ReportModel(x)).ToList();
        _worksheets = saveJobModel.Worksheets.ToList();
        _parameters = saveJobModel.Parameters.Select(x => new JobParameterModel(x)).ToList();
        PathParts = pathParts ?? new List<string>();
        Path = PathParts.ToDelimitedList(" >> ");
        PathId = PathParts.ToDelimitedList("/");
        Etag = saveJobModel.Etag;
    }


    #endregion

    #region Public Functions

    /// <summary>
    /// Copies only the identity, path and Etag fields from the other model. Reports, worksheets,
    /// parameters and metadata stay as they are. PathParts is assigned by reference, so both models
    /// then share one list.
    /// </summary>
    public void ReloadInitialState(IProjectModelRw projectModelRw)
    {
        if (projectModelRw is not JobModelRw model)
        {
            throw new ArgumentException("IProjectModel must be of type JobModel");
        }

        Id = model.Id;
        Name = model.Name;
        PathParts = model.PathParts;
        Path = model.Path;
        PathId = model.PathId;
        Etag = model.Etag;
    }

    /// <summary>
    /// Runs under _lock. GetJobParameters goes through GetWorksheets and GetJobParameter, so saving
    /// reconciles the worksheet list and adds a default parameter entry for every worksheet
    /// parameter name not yet stored. Metadata is cloned, so the save model cannot change this
    /// instance's metadata.
    /// </summary>
    public ISaveProjectModelRw ToSaveModel()
    {
        lock (_lock)
        {
            return new SaveJobModelRw
            {
                Id = Id,
                Name = Name,
                BurstMode = BurstMode,
                Reports = _reports.Select(x => x.ToSaveModel()).ToList(),
                Metadata = _serializableMetadata.Clone(),
                Worksheets = _worksheets.ToList(),
                OutputFileName = OutputFileName,
                PowerPointTemplateFile = PowerPointTemplateFile,
                DestinationTypes = DestinationTypes,
                OutputFileType = OutputFileType,
                Parameters = GetJobParameters().Select(x => x.ToSaveModel()).ToList(),
                DistributorMetadata = DistributorMetadata.GetSaveModel()
            };
        }
    }

    /// <summary>
    /// Returns true when at least one report had its ProviderInstanceId rewritten to match the
    /// repository's current settings. Reports with no settings found (null) are left unchanged.
    /// </summary>
    public bool VerifyReportProviders(ISourceReportRepositoryService sourceReportRepositoryService)
    {
        var saveRequired = false;
        foreach (var report in Reports)
        {
            var providerInstance =
                sourceReportRepositoryService.GetSourceReportProviderSettings(report.File);
            if (providerInstance != null && providerInstance.ProviderInstanceID != report.File.ProviderInstanceId)
            {
                report.File.ProviderInstanceId = providerInstance.ProviderInstanceID;
                saveRequired = true;
            }
        }

        return saveRequired;
    }

    /// <summary>
    /// Scans every distributor setting value, the output file name and, only when contact mapping
    /// is enabled, the mapping value. DistinctBy keeps the first variable seen for each
    /// ReplacementKey.
    /// </summary>
    public List<IVariableCode> GetUsedVariables(IVariableService variableService)
    {
        var stringsToParse = DistributorMetadata.GetStorageBags()
            .SelectMany(x => x.Settings)
            .Select(x => x.Value)
            .ToList();
        stringsToParse.Add(OutputFileName);
        var jobContactMapping = this.GetMetadata<JobContactMappingMetadata>();
        if (jobContactMapping.EnableContactMapping)
        {
            stringsToParse.Add(jobContactMapping.ContactMappingValue);
        }


        return variableService.ExtractVariablesFromString(stringsToParse)
            .DistinctBy(x => x.ReplacementKey).ToList();
    }

    /// <summary>
    /// Merges the parameter names used by the ordered worksheets with the stored names and sorts
    /// them with the default string comparer. For example, worksheet names Region and Year plus
    /// stored names Year and Unused give Unused, Region and Year in sorted order: Region, Unused,
    /// Year.
    /// </summary>
    public List<string> GetJobParameterNames()
    {
        return GetWorksheets()
            .SelectMany(x => x.GetParameters())
            .Select(x => x.Name)
            .Union(_parameters.Select(x => x.Name))
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    public List<string> GetBurstParameterNames()
    {
        return GetJobParameters().Where(x => x.AllowForBursting).Select(x => x.Name).ToList();
    }

    /// <summary>
    /// Calls GetJobParameter for each name, so any worksheet parameter without a stored entry is
    /// created with default settings here.
    /// </summary>
    public List<JobParameterModel> GetJobParameters()
    {
        return GetJobParameterNames()
            .Select(GetJobParameter)
            .ToList();
    }

    /// <summary>
    /// Relies on the get-or-create behaviour of GetJobParameter. A new name gets a default entry
    /// (null value, bursting off, Copy replication), and an existing name is left unchanged.
    /// </summary>
    public void AddJobParameter(string parameterName)
    {
        GetJobParameter(parameterName);
    }

    /// <summary>
    /// Removes the parameter from every worksheet. It then rewrites each token that references it,
    /// in OutputFileName and in every distributor setting, as the same token re-serialized with an
    /// empty parameter name. Finally it drops the stored entry. The tokens remain in the strings
    /// but no longer point at any parameter.
    /// </summary>
    public void DeleteJobParameter(IVariableService variableService, string parameterName)
    {
        GetWorksheets().ForEach(x => { x.RemoveParameter(parameterName); });

        // Replace it in our Destination locations
        var matchedParamNameVariables = variableService.ExtractVariablesFromString(OutputFileName).OfType<VariableCodeParameter>()
            .Where(x => x.Parameter == parameterName).ToList();
        if (matchedParamNameVariables.Any())
        {
            matchedParamNameVariables.ForEach(x =>
            {
                x.Parameter = string.Empty;
                OutputFileName = OutputFileName.Replace(x.ReplacementKey, x.Serialize());
            });
        }

        foreach (var storageBag in DistributorMetadata.GetStorageBags())
        {
            foreach (var (key, value) in storageBag.Settings)
            {
                var matchedParamVariables = variableService.ExtractVariablesFromString(value).OfType<VariableCodeParameter>()
                    .Where(x => x.Parameter == parameterName).ToList();
                if (matchedParamVariables.Any())
                {
                    var newValue = value;
                    matchedParamVariables.ForEach(x =>
                    {
                        x.Parameter = string.Empty;
                        newValue = newValue.Replace(x.ReplacementKey, x.Serialize());
                    });
                    // The setting is written back only when at least one token in it changed.
                    storageBag.SetProperty(key, newValue);
                }
            }
        }

        _parameters.RemoveAll(x => x.Name == parameterName);
    }

    /// <summary>
    /// GetJobParameterNames returns a new list, so removing entries from _parameters inside the
    /// loop does not disturb the enumeration.
    /// </summary>
    public void DeleteJobParametersIfUnused(IVariableService variableService)
    {
        GetJobParameterNames().ForEach(x => { DeleteJobParameterIfUnused(variableService, x); });
    }

    /// <summary>
    /// A parameter is kept when it has no stored entry, is marked for bursting, or has a value.
    /// Otherwise it is removed only if no worksheet, no output-file-name token and no
    /// distributor-setting token still refers to it.
    /// </summary>
    public void DeleteJobParameterIfUnused(IVariableService variableService, string parameterName)
    {
        var jobParameter = _parameters.FirstOrDefault(x => x.Name == parameterName);
        if (jobParameter == null || jobParameter.AllowForBursting || jobParameter.Value.HasValue)
        {
            return;
        }

        // Check Worksheets
        if (GetWorksheets()
            .SelectMany(x => x.GetParameters())
            .Select(x => x.Name)
            .Distinct()
            .Contains(parameterName)) return;

        // Parse Output Locations for Params
        if (variableService.ExtractVariablesFromString(OutputFileName).OfType<VariableCodeParameter>()
                .Where(x => x.Parameter == parameterName).ToList().Any()) return;

        // Parse Metadata Locations for Params
        var existingMetadataParams = DistributorMetadata.GetStorageBags()
            .SelectMany(x => x.Settings.Values.ToList())
            .SelectMany(variableService.ExtractVariablesFromString)
            .OfType<VariableCodeParameter>()
            .Where(x => x.Parameter == parameterName)
            .ToList();
        if (existingMetadataParams.Any()) return;

        _parameters.RemoveAll(x => x.Name == parameterName);
    }

    /// <summary>
    /// Get-or-create under _lock that returns the live entry, so callers change its settings in
    /// place. Names are compared exactly, including case.
    /// </summary>
    public JobParameterModel GetJobParameter(string parameterName)
    {
        lock (_lock)
        {
            var jobParameter = _parameters.FirstOrDefault(x => x.Name == parameterName);
            if (jobParameter == null)
            {
                jobParameter = new JobParameterModel(parameterName, null, false, false, ReplicationModeType.Copy);
                _parameters.Add(jobParameter);
            }

            return jobParameter;
        }
    }

    /// <summary>
    /// Returns an empty list when no parameter allows bursting, before the mode is even checked.
    /// Otherwise the BurstMode picks which metadata builds the sets. Only the Excel path is
    /// awaited, and any other mode yields an empty list.
    /// </summary>
    public async Task<List<SaveBurstSetModel>> GetBurstSets(IPluginServiceProviderHostRw pluginServiceProviderHost,
        ISourceReportService sourceReportService, IContactService contactService)
    {
        if (!GetBurstParameterNames().Any())
        {
            return new List<SaveBurstSetModel>();
        }

        if (BurstMode is BurstModeOptionEnum.Static)
        {
            return this.GetMetadata<JobBurstStaticMetadata>().GetBurstSets();
        }

        if (BurstMode is BurstModeOptionEnum.Sql)
        {
            return this.GetMetadata<JobBurstSqlMetadata>().GetBurstSets(pluginServiceProviderHost, contactService);
        }

        if (BurstMode is BurstModeOptionEnum.Excel)
        {
            return await this.GetMetadata<JobBurstExcelMetadata>()
                .GetBurstSets(sourceReportService, contactService, pluginServiceProviderHost);
        }


        return new List<SaveBurstSetModel>();
    }

    /// <summary>
    /// The report model is built before taking the lock because building it is awaited. Its
    /// worksheet ids are then appended to the end of the order.
    /// </summary>
    public async Task AddReport(ReportFile reportFile, ISourceReportService sourceReportService,
        IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        if (reportFile == null)
        {
            throw new ArgumentNullException(nameof(reportFile));
        }

        var model = await ReportModel.Create(reportFile, sourceReportService, pluginServiceProviderHost);
        lock (_lock)
        {
            _reports.Add(model);
            _worksheets.AddRange(model.Worksheets.Select(x => x.Id));
        }
    }

    /// <summary>
    /// EnforceValidWorksheetList removes the removed report's worksheet ids from the order.
    /// </summary>
    public void RemoveReport(ReportModel report)
    {
        lock (_lock)
        {
            _reports.Remove(report);
            EnforceValidWorksheetList();
        }
    }

    /// <summary>
    /// Applies only in Static mode. A burst parameter keeps bursting if at least one static burst
    /// set gives it a value other than SaveNoneValueModel. For example, with two sets both holding
    /// none for Region, Region is switched off. If there are no sets at all, every burst parameter
    /// is switched off.
    /// </summary>
    public void Util_DisableUnusedBurstParameters()
    {
        if (BurstMode != BurstModeOptionEnum.Static)
        {
            return;
        }

        var burstParams = GetBurstParameterNames();
        if (!burstParams.Any())
        {
            return;
        }

        var metadata = this.GetMetadata<JobBurstStaticMetadata>();
        foreach (var burstParam in burstParams)
        {
            var metadataValue = false;
            foreach (var saveBurstSetModel in metadata.BurstSets)
            {
                metadataValue |= !(saveBurstSetModel.GetParameter(burstParam)
                    .Value is SaveNoneValueModel);
                if (metadataValue)
                {
                    break;
                }
            }

            if (!metadataValue)
            {
                GetJobParameter(burstParam).AllowForBursting = false;
                Console.Out.WriteLine($"\tDisabling bursting for {burstParam}");
            }
        }
    }

    /// <summary>
    /// Reloads each report's file and places worksheet ids not yet in the order. A new id is
    /// inserted at the highest index that any of that report's worksheets already holds, which puts
    /// it just before that worksheet. For example, the order a, b, c with report worksheets b, c, d
    /// gives the index 2 (c) and the result a, b, d, c. If none of the report's ids is present yet,
    /// the new id is appended. Ids of worksheets that have disappeared are pruned at the end.
    /// </summary>
    public async Task SyncReportWorksheets(ISourceReportService sourceReportService,
        IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        await _semaphoreSlim.WaitAsync();
        try
        {
            foreach (var report in _reports)
            {
                await report.ReloadFile(sourceReportService, pluginServiceProviderHost);
                var newWorksheetIds = report.Worksheets.Select(x => x.Id).ToList();
                foreach (var workSheetId in newWorksheetIds)
                {
                    if (!_worksheets.Contains(workSheetId))
                    {
                        var insertLcoation = newWorksheetIds.Select(x => _worksheets.IndexOf(x))
                            .DefaultIfEmpty(-1)
                            .Max();
                        if (insertLcoation == -1)
                        {
                            _worksheets.Add(workSheetId);
                        }
                        else
                        {
                            _worksheets.Insert(insertLcoation, workSheetId);
                        }
                    }
                }
            }

            EnforceValidWorksheetList();
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Replaces each report that has a DynamicPath property with one clone per expanded path. Every
    /// %param_Name% or %param:Name% placeholder is swapped for each display value of the runtime
    /// parameter with the same name, ignoring case. For example, the path
    /// /r/%param_Region%/%param:Size% with Region displays N and S and a Size display of L gives
    /// /r/N/L and /r/S/L.
    /// </summary>
    public async Task UpdateDynamicReports(ISourceReportService sourceReportService,
        IPluginServiceProviderHostRw pluginServiceProviderHost, List<RuntimeParameterValueV5> parameters)
    {
        await _semaphoreSlim.WaitAsync();
        try
        {
            // The loop runs over a copy because _reports is changed inside it.
            var copyOfReportsList = _reports.ToList();
            foreach (var report in copyOfReportsList)
            {
                var dynamicLocation = report.File.FileProperties.GetValueOrDefault("DynamicPath", string.Empty);
                if (!string.IsNullOrEmpty(dynamicLocation))
                {
                    var paths = new List<string> { dynamicLocation };
                    // The lazy group stops at the next %, so each placeholder is matched on its
                    // own and is not merged with a later one.
                    foreach (Match match in Regex.Matches(dynamicLocation, "%param[_:](.+?)%"))
                    {
                        if (match is { Length: > 0 } && match.Groups.Count >= 2)
                        {
                            var fullMatchValue = match.Value;
                            var paramName = match.Groups[1].Value;
                            var parameterValue = parameters.FirstOrDefault(x =>
                                x.Name.ToLower() == paramName.ToLower());
                            // Each placeholder multiplies the current set of paths by its display
                            // count. A parameter with no displays leaves no paths, and an unknown
                            // parameter simply removes the placeholder text.
                            var pathsCopy = paths.ToList();
                            paths.Clear();
                            foreach (var path in pathsCopy)
                            {
                                if (parameterValue != null)
                                {
                                    foreach (var s in parameterValue.Displays)
                                    {
                                        paths.Add(path.Replace(fullMatchValue, s));
                                    }
                                }
                                else
                                {
                                    paths.Add(path.Replace(fullMatchValue, string.Empty));
                                }
                            }
                        }
                    }

                    // Holds the original report's first worksheet id, or null when it has none.
                    // The clones' worksheets are inserted before that position, so they take the
                    // report's place in the order, and a null or missing id makes them go to the
                    // end.
                    var oldLastKnownWorksheetId =
                        report.Worksheets.Select(x => x.Id).FirstOrDefault();
                    var newWorksheets = new List<string>();
                    var newReports = new List<ReportModel>();
                    foreach (var path in paths)
                    {
                        // Each clone gets a fresh report id and fresh worksheet ids that point
                        // back to it, so its worksheets never collide with the original's.
                        var saveModel = report.ToSaveModel();
                        saveModel.Id = Utility.CreateId();
                        saveModel.Worksheets.ForEach(x => { x.ReportId = saveModel.Id; });
                        saveModel.Worksheets.ForEach(x => { x.Id = Utility.CreateId(); });
                        var reportClone = new ReportModel(saveModel);
                        newReports.Add(reportClone);
                        reportClone.File.FileProperties["LookupPath"] = path;
                        // A clone whose file fails to reload is still kept, with whatever
                        // worksheets it already had.
                        try
                        {
                            await reportClone.ReloadFile(sourceReportService, pluginServiceProviderHost);
                        }
                        catch (Exception)
                        {
                        }

                        newWorksheets.AddRange(reportClone.Worksheets.Select(x => x.Id).ToList());
                    }

                    // The clones are inserted at the index the report had in the copied list, and
                    // then the original report is removed.
                    var index = copyOfReportsList.IndexOf(report);
                    _reports.InsertRange(index, newReports);
                    _reports.Remove(report);
                    var insertLocation = _worksheets.IndexOf(oldLastKnownWorksheetId);
                    if (insertLocation == -1)
                    {
                        _worksheets.AddRange(newWorksheets);
                    }
                    else
                    {
                        _worksheets.InsertRange(insertLocation, newWorksheets);
                    }


                    // The original report's worksheet ids are dropped from the order after the
                    // clones' ids are placed.
                    report.Worksheets.ToList().ForEach(x => _worksheets.Remove(x.Id));
                }
            }

            EnforceValidWorksheetList();
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Reconciles first, then maps the ordered ids to worksheet objects in that order and skips any
    /// id that has no matching worksheet.
    /// </summary>
    public List<WorksheetModel> GetWorksheets()
    {
        lock (_lock)
        {
            EnforceValidWorksheetList();
            var allWorksheets = _reports.SelectMany(x => x.Worksheets).ToList();
            return _worksheets.Select(x => allWorksheets.FirstOrDefault(y => y.Id == x)).Where(x => x != null)
                .ToList();
        }
    }

    /// <summary>
    /// Sets a new order. Ids that belong to no report are dropped, and report worksheets left out
    /// of the list are appended at the end.
    /// </summary>
    public void SetWorksheets(List<WorksheetModel> worksheets)
    {
        lock (_lock)
        {
            _worksheets.Clear();
            _worksheets.AddRange(worksheets.Select(x => x.Id));
            EnforceValidWorksheetList();
        }
    }

    /// <summary>
    /// Removes ids that no report holds, then appends the missing ones in report order. For
    /// example, the order x, a with report worksheets a and b becomes a, b. Duplicates already in
    /// the order are not removed.
    /// </summary>
    private void EnforceValidWorksheetList()
    {
        lock (_lock)
        {
            // Ensure that we haven't removed a report or worksheet
            var allWorksheetIds = _reports.SelectMany(x => x.Worksheets).Select(x => x.Id).ToList();
            _worksheets.RemoveAll(x => !allWorksheetIds.Contains(x));
            _worksheets.AddRange(allWorksheetIds.Except(_worksheets));
        }
    }

    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        lock (_lock)
        {
            return _serializableMetadata.GetMetadata<T>();
        }
    }

    /// <summary>
    /// Returns the shared metadata instance rather than a clone, so changes made through it affect
    /// this job directly.
    /// </summary>
    public SerializableMetadataModel GetMetadata()
    {
        lock (_lock)
        {
            return _serializableMetadata;
        }
    }

    #endregion

    #region Overhead

    /// <summary>
    /// PathId is built from PathParts joined with "/", so jobs with equal path parts give equal
    /// strings.
    /// </summary>
    public override string ToString()
    {
        return PathId;
    }

    #endregion
        
    #region IProjectModel implementation

    /// <summary>
    /// Copies by going through a save model, so it picks up the side effects of ToSaveModel, such
    /// as new parameter entries. ToSaveModel sets no Etag, so the clone does not take this
    /// instance's Etag.
    /// </summary>
    public JobModelRw Clone()
    {
        return new JobModelRw(this.ToSaveModel(), this.PathParts);
    }

    #endregion
}
