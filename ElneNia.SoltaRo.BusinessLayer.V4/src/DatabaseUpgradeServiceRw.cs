/*
 * Restores a legacy backup archive into the current job and contact stores. Restore opens the
 * archive, loads the legacy save model from it and hands both to RestoreLegacyDatabase, which runs
 * the import on a worker thread. The import clears the job and contact databases, re-saves every
 * recipient as a contact and reads the contacts back. It then turns each legacy job step into a
 * standalone job with its reports, worksheets, metadata, merged parameters and burst sets. While
 * each worksheet is built, UpgradeV4ParameterText rewrites the legacy tokens in the step's output
 * name and distributor settings into JSON variable codes tied to the new report and worksheet ids.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.Utils.Static.Spreadsheets;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using SaveJobModel = ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.SaveJobModel;
using SaveRecipientModel = ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.SaveRecipientModel;
using SaveWorksheetModel = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SaveWorksheetModel;
using SaveJobParameterModel = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SaveJobParameterModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database
{
    /// <summary>
    /// Keeps only the injected services plus a logger and lock object, so each restore works
    /// against whatever the repositories hold at that moment.
    /// </summary>
    public class DatabaseUpgradeServiceRw : IDatabaseUpgradeServiceRw
    {
        /// <summary>
        /// Used only to create the folders that group the jobs of multi-step legacy jobs; the jobs
        /// themselves are written through _databaseRepositoryService.
        /// </summary>
        private readonly ElneNia.SoltaRo.BusinessLayer.Database.IJobDatabaseServiceRw _jobDatabaseServiceRw;
        /// <summary>
        /// Cleared at the start of a restore and then receives one SetJob call per legacy job step.
        /// </summary>
        private readonly IDatabaseRepositoryServiceRw _databaseRepositoryService;
        /// <summary>
        /// Cleared at the start of a restore, refilled from the legacy recipients, then read back
        /// so burst sets can resolve contact ids.
        /// </summary>
        private readonly IContactRepositoryService _contactRepositoryService;
        /// <summary>
        /// Source of the network provider settings that decide where report source files and
        /// PowerPoint templates are imported.
        /// </summary>
        private readonly ISourceReportRepositoryService _sourceReportRepositoryService;
        private readonly IAuditService _auditLoggingService;
        private readonly ILogger _logger;
        private readonly object _lock = new object();

        /// <summary>
        /// The logger parameter is optional; when it is null, LogUtils supplies the logger and the
        /// methods below use _logger without null checks.
        /// </summary>
        public DatabaseUpgradeServiceRw(ElneNia.SoltaRo.BusinessLayer.Database.IJobDatabaseServiceRw jobDatabaseServiceRw, IDatabaseRepositoryServiceRw databaseRepositoryService, IContactRepositoryService contactRepositoryService, ISourceReportRepositoryService sourceReportRepositoryService, IAuditService auditLoggingService, Microsoft.Extensions.Logging.ILogger<IDatabaseUpgradeServiceRw> logger = null)
        {
            _jobDatabaseServiceRw = jobDatabaseServiceRw;
            _databaseRepositoryService = databaseRepositoryService;
            _contactRepositoryService = contactRepositoryService;
            _sourceReportRepositoryService = sourceReportRepositoryService;
            _auditLoggingService = auditLoggingService;
            _logger = LogUtils.GetLoggerOrDefault<IDatabaseUpgradeServiceRw>(logger);
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Takes the first enabled network provider setting in repository order. For example, with
        /// a disabled network setting, an enabled setting of another type and an enabled network
        /// setting, the third one is used. A new provider object is built on every call.
        /// </summary>
        public NetworkReportProvider GetOrCreateDefaultProvider()
        {
            _logger.LogCall(this, memberName: nameof(GetOrCreateDefaultProvider));
            var currentSetting =
                _sourceReportRepositoryService.GetSourceReportProviderSettings()
                    .Where(x => x.Enabled)
                    .OfType<NetworkReportProviderSettings>()
                    .FirstOrDefault();

            // A disabled network setting does not count here, so in that case a default setting is
            // created and saved and is found on later calls.
            if (currentSetting == null)
            {
                currentSetting = NetworkReportProvider.CreateDefault();
                _sourceReportRepositoryService.SetSourceReportProviderSettings(currentSetting);
            }

            return new NetworkReportProvider(currentSetting);
        }

        /// <summary>
        /// The whole import runs inside Task.Run, and any exception it throws surfaces through the
        /// await in Restore. The order of steps matters: contacts must be saved and read back
        /// before jobs are built, because burst sets take their contact ids from that read-back
        /// list.
        /// </summary>
        private async Task RestoreLegacyDatabase(ReportWORQSaveModel legacySaveModel, ZipArchive zip)
        {
            await Task.Run(() =>
            {
                // Create Default Provider
                var networkProvider = GetOrCreateDefaultProvider();

                if (networkProvider == null)
                {
                    throw new Exception("Unable to find or create a Network Provider for import");
                }

                // Delete Existing DBs for import
                _databaseRepositoryService.DeleteDatabase();
                _contactRepositoryService.DeleteDatabase();

                // Recipients
                foreach (SaveRecipientModel recipient in legacySaveModel.Recipients)
                {
                    // Only the name and distributor metadata carry over from a recipient. Metadata
                    // properties, tags and custom fields start out empty.
                    var contact = new SaveContactModel()
                    {
                        Id = Utility.CreateId(),
                        Name = recipient.Name,
                        DistributorMetadata = recipient.DistributorMetadata,
                        Metadata = new SerializableMetadataModel()
                        {
                            Properties =
                                new Dictionary<string, ISerializableType>()
                        },
                        Tags = new List<string>(),
                        CustomFields = new Dictionary<string, string>()
                    };

                    // Each contact receives a fresh id, so job burst sets locate their contact by
                    // name after the contacts are reloaded below. Two recipients sharing a name
                    // both get stored, but only the first one found is ever linked to a burst set.
                    _contactRepositoryService.SetContact(contact, false);
                }

                // Read back after every contact is saved, so the ids created above are the ones
                // burst sets resolve against.
                var contactModels = _contactRepositoryService.GetContacts();

                // Variables
                var legacyVariables = legacySaveModel.Reports.SelectMany(x => x.Worksheets).SelectMany(w => w.ParameterList).Where(x => x.ValueModel is SaveVariableValueModel).ToList();

                // Jobs
                foreach (SaveJobModel saveJobModel in legacySaveModel.Jobs)
                {
                    // Create Job Folder if needed
                    string parentId = null;
                    // A job with two or more steps is placed in a folder named after the job and
                    // keeps each step's own name. A job with one step, or none, has no folder and
                    // its step takes the job name.
                    if (saveJobModel.JobSteps.Count > 1)
                    {
                        // The folder is created with no parent, so it sits at the top level. For a
                        // job "Monthly" with steps "A" and "B", jobs "A" and "B" are stored under
                        // folder "Monthly". A job "Monthly" with one step "S" becomes a top-level
                        // job named "Monthly". A job with no steps stores nothing.
                        parentId = _jobDatabaseServiceRw.Create(DatabaseModelTypeEnumRw.Folder, saveJobModel.Name, null);
                    }

                    // Job Steps
                    foreach (SaveJobStepModel jobStep in saveJobModel.JobSteps)
                    {
                        // A legacy job step turns into a standalone job. Report names that match
                        // no report, or match one without a source file name, are skipped.
                        var newJobStep = new global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SaveJobModelRw()
                        {
                            // Initializer members are assigned in the order written. Reports is
                            // therefore built first, and its ToList runs the worksheet lambdas
                            // that rewrite jobStep.OutputFileName and jobStep.DistributorMetadata.
                            // Only after that are both values copied further down. Moving those
                            // two assignments above Reports would store text that has not been
                            // upgraded.
                            Id = Utility.CreateId(),
                            ParentId = parentId,
                            Name = (parentId != null) ? jobStep.Name : saveJobModel.Name,
                            Reports = jobStep.Reports.Select(s => legacySaveModel.Reports.FirstOrDefault(r => r.Name == s))
                                .Where(s => s?.SourceFileName != null).Select(saveReportModel =>
                                {
                                    // The id is created here instead of inside the initializer
                                    // because the worksheet ids and the upgraded variable codes
                                    // all have to point to this same report.
                                    string reportId = Utility.CreateId();

                                    // One report is built for each name in the step's Reports
                                    // list, and each lookup takes the first legacy report with
                                    // that exact name. A name listed twice therefore yields two
                                    // reports, each with its own id, its own worksheets and its
                                    // own imported file.
                                    return new global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SaveReportModel()
                                    {
                                        // The same reportId is written into every worksheet's
                                        // ReportId and into the variable codes produced for this
                                        // report's worksheets.
                                        Id = reportId,
                                        Name = saveReportModel.Name,
                                        Worksheets = saveReportModel?.Worksheets.Select(worksheet =>
                                        {
                                            // The worksheet id is created before the rewrites
                                            // below, so the JSON codes they produce point to this
                                            // worksheet.
                                            string worksheetId = Utility.CreateId();

                                            // The step's output name and distributor settings are
                                            // rewritten once for every worksheet of every report.
                                            // The first pass swaps out the legacy tokens, but for
                                            // variables, which wait for the worksheet defining them.
                                            jobStep.OutputFileName = UpgradeV4ParameterText(jobStep.OutputFileName, reportId, worksheetId, legacyVariables, worksheet.ParameterList);
                                            // Settings values are reassigned while their keys are
                                            // being enumerated. Whether a plain dictionary allows
                                            // this depends on the runtime; .NET Core 3.0 and later
                                            // allow overwriting the value of an existing key while
                                            // enumerating.
                                            foreach (var distributorMetadataSavePropertyStorageBag in jobStep.DistributorMetadata)
                                            {
                                                foreach(var key in distributorMetadataSavePropertyStorageBag.Settings.Keys)
                                                {
                                                    // Null or empty settings are left unchanged, so the
                                                    // tokenizer is never given them.
                                                    if (!string.IsNullOrEmpty(distributorMetadataSavePropertyStorageBag.Settings[key]))
                                                    {
                                                        // Each non-empty setting is passed through the same
                                                        // token rewrite as the output file name, using this
                                                        // report's and worksheet's ids, and the result is
                                                        // written back to the step's own bag.
                                                        distributorMetadataSavePropertyStorageBag.Settings[key] = UpgradeV4ParameterText(distributorMetadataSavePropertyStorageBag.Settings[key], reportId, worksheetId, legacyVariables, worksheet.ParameterList);
                                                    }
                                                }
                                                
                                            }
                                            

                                            // The name entry and the bookmark entry both come from
                                            // OutputNameAddress. An empty address gives None. A
                                            // valid cell reference such as "B2" gives a
                                            // CellReference location. Any other text is a literal.
                                            // Text containing "||" is split on it with empty
                                            // pieces dropped: the first piece becomes the parent
                                            // bookmark and the second becomes the literal name, so
                                            // "Sales||North" gives bookmark "Sales" and name
                                            // "North". "||North" leaves a single piece, which
                                            // gives bookmark "North" and an empty name. Output
                                            // order and suppression addresses count as cell
                                            // references whenever they are non-empty, with no
                                            // validity check.
                                            return new SaveWorksheetModel()
                                            {
                                                ReportId = reportId,
                                                Id = worksheetId,
                                                CodeName = null,
                                                Name = worksheet.Name,
                                                Included = worksheet.Included,
                                                Hidden = false,
                                                MappedParameters = new Func<List<SaveWorksheetParameterModel>>(() =>
                                                {
                                                    // The delegate is invoked at once, so each worksheet
                                                    // gets its own list in the legacy parameter order,
                                                    // with a fresh id for every entry.
                                                    var parameterList =
                                                        new List<SaveWorksheetParameterModel>();

                                                    // Mapped Parameters
                                                    foreach (var parameter in worksheet.ParameterList)
                                                    {
                                                        // Variable-typed parameters are not cell mappings.
                                                        // They become variable codes through
                                                        // UpgradeV4ParameterText, so only the remaining ones
                                                        // are mapped to a worksheet location.
                                                        if (!(parameter.ValueModel is SaveVariableValueModel))
                                                        {
                                                            // The legacy worksheet location is copied as it
                                                            // stands; nothing here checks that it is a valid
                                                            // reference.
                                                            parameterList.Add(new SaveWorksheetParameterModel()
                                                            {
                                                                Id = Utility.CreateId(),
                                                                Name = parameter.Name,
                                                                Location = parameter.WorksheetLocation
                                                            });
                                                        }
                                                    }

                                                    // A worksheet whose parameters are all variables
                                                    // ends up with an empty mapping list.
                                                    return parameterList;
                                                })(),
                                                Metadata = new SerializableMetadataModel()
                                                {
                                                    Properties = new Dictionary<string, ISerializableType>()
                                                    {
                                                        {"WorksheetNameMetadata", new WorksheetNameMetadata()
                                                        {
                                                            ValueType =
                                                                string.IsNullOrEmpty(worksheet.OutputNameAddress) ?
                                                                    OptionValueTypeEnum.None :
                                                                    (ExcelUtils.IsValidCellReference(
                                                                         worksheet.OutputNameAddress)
                                                                    ? OptionValueTypeEnum.CellReference
                                                                    : OptionValueTypeEnum.LiteralText),
                                                            Location =
                                                                (string.IsNullOrEmpty(worksheet.OutputNameAddress) ||
                                                                    !ExcelUtils.IsValidCellReference(
                                                                        worksheet.OutputNameAddress))
                                                                    ? string.Empty
                                                                    : worksheet.OutputNameAddress,
                                                            LiteralValue =
                                                                (!string.IsNullOrEmpty(worksheet.OutputNameAddress) &&
                                                                 !ExcelUtils.IsValidCellReference(
                                                                     worksheet.OutputNameAddress))
                                                                    ? (worksheet.OutputNameAddress.Contains("||") ? (worksheet.OutputNameAddress.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Length >= 2 ? worksheet.OutputNameAddress.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries)[1] : string.Empty) : worksheet.OutputNameAddress)
                                                                    : string.Empty
                                                        }},
                                                        {"WorksheetOutputOrderMetadata", new WorksheetOutputOrderMetadata()
                                                        {
                                                            ValueType =
                                                                string.IsNullOrEmpty(worksheet.OutputOrderAddress) ?
                                                                    OptionValueTypeEnum.None :
                                                                    OptionValueTypeEnum.CellReference,
                                                            Location = worksheet.OutputOrderAddress
                                                        }},
                                                        {"WorksheetParentBookmarkNameMetadata", new WorksheetParentBookmarkNameMetadata()
                                                        {
                                                            ValueType = worksheet.OutputNameAddress != null && worksheet.OutputNameAddress.Contains("||") ? OptionValueTypeEnum.LiteralText : OptionValueTypeEnum.None,
                                                            LiteralValue = (worksheet.OutputNameAddress != null && worksheet.OutputNameAddress.Contains("||")) ? worksheet.OutputNameAddress.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() : string.Empty
                                                        }},
                                                        {"WorksheetSuppressionMetadata", new WorksheetSuppressionMetadata()
                                                        {
                                                            Mode = string.IsNullOrEmpty(worksheet.ZeroSuppressAddress) ? SuppressionOptionsEnum.None : SuppressionOptionsEnum.CellReference,
                                                            Location = worksheet.ZeroSuppressAddress
                                                        }},
                                                        {
                                                            "WorksheetTabColorMetadata", new WorksheetTabColorMetadata()
                                                            {
                                                                Location = null
                                                            }
                                                        }
                                                    }
                                                }
                                            };
                                        }).ToList(),
                                        File = new Func<SourceFileDescriptor>(() =>
                                        {
                                            var xlsx = zip.GetEntry($@"SourceFiles\{saveReportModel?.Name}\{saveReportModel?.SourceFileName}");

                                            // Doesn't exist, do same as before
                                            if (xlsx == null)
                                                return networkProvider.ImportFile(saveReportModel.SourceFileName, null);

                                            // Exists, open
                                            using (var stream = xlsx?.Open())
                                            {
                                                // The entry stream is disposed right after the
                                                // import returns, so ImportFile has to finish
                                                // reading it before it returns.
                                                return  networkProvider.ImportFile(saveReportModel.SourceFileName, stream);
                                            }
                                        })()
                                    };
                                }).ToList(),


                            Metadata = new SerializableMetadataModel()
                            {
                                Properties = new Dictionary<string, ISerializableType>()
                                {
                                    // Excel Metadata
                                    {"JobExcelMetadata", new JobExcelMetadata()
                                    {
                                        ExcelRemoveFormulas =
                                            jobStep.ReplaceAllFormulas ? RemoveFormulasEnum.RemoveAll :
                                            jobStep.ReplaceTM1Formulas ? RemoveFormulasEnum.RemoveTM1 :
                                            jobStep.ReplaceTM1FormulasKeepDBS ? RemoveFormulasEnum.KeepDBS : RemoveFormulasEnum.None,
                                    }},

                                    // File Distribution Metadata
                                    {"JobFileDistributionMetadata", new JobFileDistributionMetadata()
                                    {
                                        ZipOutput = jobStep.ZipOutput,
                                        ZipFileOutputExclusion = jobStep.ZipFileOutputExclusion
                                    }},

                                    // PDF Metadata
                                    {"JobPDFOptionsMetadata", new JobPDFOptionsMetadata()
                                    {
                                        AddPageNumbers = !jobStep.DoNotPaginate,
                                        AddCoverPage = jobStep.Coverpage,
                                    }},

                                    // Sort Options Metadata
                                    {"JobSortOptionsMetadata", new JobSortOptionsMetadata()
                                    {
                                        ManualCollation = jobStep.WorksheetOrderingEnabled
                                    }},
                                }
                            },

                            OutputFileName = jobStep.OutputFileName,
                            PowerPointTemplateFile = !string.IsNullOrEmpty(jobStep.PowerPointTemplateFile) ? networkProvider.ImportFile(jobStep.PowerPointTemplateFile, null) : null,

                            DestinationTypes = jobStep.DestinationTypes,
                            OutputFileType = jobStep.OutputFileType,
                            Parameters = new Func<List<SaveJobParameterModel>>(() =>
                            {
                                // Resolve
                                var oldList = new List<SaveJobParameterModel>();

                                // These step-level parameters are applied last and take precedence
                                // over the report and global values.
                                List<SaveJobParameterModel> reportParameters = jobStep.Parameters.Select(p =>
                                    new SaveJobParameterModel()
                                    {
                                        Name = p.ParameterName,
                                        ReplicationMode = p.CycleOnJob ? ReplicationModeType.Job : ReplicationModeType.Report,
                                        CollateWorksheets = p.Collate,
                                        AllowForBursting = jobStep.RecipientsList.Count > 0,
                                        Value = p.ValueModel
                                    }).ToList();

                                // Report Parameters
                                List<SaveJobParameterModel> legacyParameters = jobStep.Reports.Select(r => legacySaveModel.Reports.FirstOrDefault(report => report.Name == r)).Where(x => x != null).SelectMany(x => x.Worksheets).SelectMany(w => w.ParameterList)
                                    .DistinctBy(x => x.Name).Select(p =>
                                        new SaveJobParameterModel()
                                        {
                                            Name = p.Name,
                                            ReplicationMode = ReplicationModeType.Report,
                                            CollateWorksheets = false,
                                            AllowForBursting = jobStep.RecipientsList.Count > 0,
                                            Value = p.ValueModel
                                        }).ToList();


                                // These global parameters only fill in values. They are never
                                // added to the job themselves.
                                var allParams = legacySaveModel.Parameters.Select(x =>
                                    new SaveJobParameterModel()
                                    {
                                        Name = x.Name,
                                        ReplicationMode = ReplicationModeType.Report,
                                        CollateWorksheets = false,
                                        AllowForBursting = jobStep.RecipientsList.Count > 0,
                                        Value = x.ValueModel
                                    }).ToList();


                                // Hit based loop
                                foreach (var reportParam in legacyParameters)
                                {
                                    // A report parameter with no value of its own takes the global
                                    // parameter's value with the same name. Its replication and
                                    // collation settings are left unchanged.
                                    if (reportParam.Value is SaveNoneValueModel)
                                    {
                                        // The match is exact, case-sensitive name equality. If the
                                        // global list repeats a name, the first one wins. For
                                        // example, report parameter "Region" with no value and
                                        // global "Region" set to "East" ends up with "East".
                                        var globalParam = allParams.FirstOrDefault(x => x.Name == reportParam.Name);
                                        // With no global of that name, the report parameter keeps
                                        // its empty SaveNoneValueModel value.
                                        if (globalParam != null)
                                        {
                                            reportParam.Value = globalParam.Value;
                                        }
                                    }
                                }

                                // At this point names are unique. DistinctBy keeps the first
                                // parameter of each name across the step's reports and their
                                // worksheets, in that order. Unlike the Reports list above, this
                                // lookup keeps reports that have no source file name, so their
                                // parameters still reach the job.
                                oldList.AddRange(legacyParameters);

                                // Global parameters
                                foreach (var jobParam in reportParameters)
                                {
                                    // When a step parameter has the same name as a report
                                    // parameter, it overrides the value, collation and replication
                                    // mode, so no duplicate entry is created. When there is no
                                    // match, it is added at the end.
                                    var jobParamFound = oldList.FirstOrDefault(x => x.Name == jobParam.Name);
                                    // The entry keeps its position in the list. For example,
                                    // report parameter "Region" (Report mode, no collation)
                                    // matched by a step parameter with CycleOnJob and Collate set
                                    // becomes Job mode with collation on and the step's value.
                                    // AllowForBursting is left alone, since both sides derive it
                                    // from the same recipient count.
                                    if (jobParamFound != null)
                                    {
                                        jobParamFound.Value = jobParam.Value;
                                        jobParamFound.CollateWorksheets = jobParam.CollateWorksheets;
                                        jobParamFound.ReplicationMode = jobParam.ReplicationMode;
                                        continue;
                                    }

                                    // Unmatched step parameters go at the end in step order. If
                                    // the step itself repeats a name, the later entry finds the
                                    // earlier one already in the list and overwrites it, so the
                                    // last one wins.
                                    oldList.Add(jobParam);
                                }

                                // The result lists report parameters first, in first-seen order,
                                // followed by the step-only parameters. Every entry allows
                                // bursting exactly when the step has at least one recipient name.
                                return oldList;
                            })(),
                            DistributorMetadata = jobStep.DistributorMetadata,
                            BurstSets = jobStep.RecipientsList.Select(s => legacySaveModel.Recipients.FirstOrDefault(y => s == y.Name)).Where(s => s != null).Select(s =>
                                new SaveBurstSetModel()
                                {
                                    ContactId = contactModels.FirstOrDefault(x => x.Name == s.Name)?.Id,
                                    BurstParameters = s.ParameterList.Select(b => new SaveBurstParameterModel()
                                    {
                                        Name = b.ParameterName,
                                        Value = b.ValueModel
                                    }).ToList()
                                }).ToList()
                        };
                        // Lists every worksheet id across the job's reports in report order. It is
                        // set after construction because the ids only exist once the Reports list
                        // has been built.
                        newJobStep.Worksheets = newJobStep.Reports.SelectMany(x => x.Worksheets).Select(x => x.Id).ToList();

                        // Each step is saved as soon as it is built. The stored formula option
                        // gives RemoveAll priority over RemoveTM1, and RemoveTM1 priority over
                        // KeepDBS. Burst sets come from the step's recipient names: names with no
                        // legacy recipient are dropped, and each kept recipient carries its burst
                        // parameters and the id of the first reloaded contact with the same name.
                        _databaseRepositoryService.SetJob(JobTypeEnum.Job, newJobStep);
                    }
                }
            });
        }

        /// <summary>
        /// Swaps each legacy token for a JSON variable code, matching the identifier that the
        /// TokenReplacer puts into TokenizedText. String.Replace changes every instance of an
        /// identifier, not only the first.
        /// </summary>
        public static string UpgradeV4ParameterText(string v4Text, string reportId, string sheetId, List<SaveReportParameterModel> legacyVariables, List<SaveReportParameterModel> sheetParameters = null)
        {
            // A fresh TokenReplacer is created on every call, so no parse state carries over
            // between calls.
            var tokenReplacer = new TokenReplacer();
            // Each token found appears in TokenizedText as its Identifier, and the branches below
            // replace it by type. A token whose Type matches none of the branches stays in the
            // returned text as its identifier.
            var result = tokenReplacer.ParseTokens(v4Text);
            foreach (var token in result.Tokens)
            {
                if (token.Type == "contact")
                {
                    // Every legacy contact token becomes the contact's Name field, regardless of
                    // what field the token originally named.
                    var variableCodeContact = new VariableCodeContact()
                    {
                        FieldType = "NAME",
                        DistributorId = "NAME",
                        FieldName = "Name",
                        FieldDisplay = "Name"
                    };
                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, JsonConvert.SerializeObject(variableCodeContact));
                }

                if (token.Type == "timestamp")
                {
                    // Uses the text after the first ':' or '_' inside the surrounding '%' signs,
                    // the two separators the older syntax allows (%ts:HH:mm% keeps "HH:mm").
                    var format = token.VariableCode.TrimStart('%').TrimEnd('%').Split(new[] { ':', '_' }, 2)[1];
                    // A code containing neither ':' nor '_' leaves a single piece after Split, so
                    // indexing [1] throws IndexOutOfRangeException. TrimStart and TrimEnd remove
                    // every leading and trailing '%', not just one.
                    var variableCodeTimestamp = new VariableCodeTimestamp()
                    {
                        Format = format
                    };
                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, JsonConvert.SerializeObject(variableCodeTimestamp));
                }

                if (token.Type == "parameter")
                {
                    // Grab parameter name
                    var parameterName = token.VariableCode.TrimStart('%').TrimEnd('%').Split(new[] { ':', '_' }, 2)[1];

                    // The lookup runs over the variables of every report in the save model, not
                    // only those of the current job, and takes the first parameter with that name.
                    // For example, "%param:Total%" looks for "Total".
                    var findParameter = legacyVariables.FirstOrDefault(x => x.Name == parameterName);
                    // A variable of another worksheet keeps its token for that worksheet's pass.
                    if (sheetParameters != null && findParameter?.ValueModel is SaveVariableValueModel && !sheetParameters.Contains(findParameter))
                    {
                        // The identifier is swapped back to the original legacy code, so the next
                        // worksheet's call parses the same token again. For example, if worksheet
                        // W2 defines variable Total, W1's call keeps "%param:Total%" and W2's call
                        // turns it into a code carrying W2's id. When sheetParameters is null, the
                        // variable is upgraded against the ids passed in, whichever worksheet
                        // defines it.
                        result.TokenizedText = result.TokenizedText.Replace(token.Identifier, token.VariableCode);
                        continue;
                    }

                    // Each branch below either sets the value or is left with the name it started
                    // with.
                    var parsedValue = parameterName;
                    // Variable types other than Values, ChartName and Image leave the bare
                    // parameter name in the text.
                    if (findParameter != null && findParameter.ValueModel is SaveVariableValueModel saveVariableValueModel)
                    {
                        // A Values variable becomes a cell value code at the variable's worksheet
                        // location, tagged with the given report and sheet ids.
                        if (saveVariableValueModel.VariableType == ParameterVariableTypeEnum.Values)
                        {
                            var parameterValue = new VariableCodeExcelValue()
                            {
                                Range = findParameter.WorksheetLocation,
                                ReportId = reportId,
                                SheetId = sheetId
                            };
                            parsedValue = JsonConvert.SerializeObject(parameterValue);
                        }
                        if (saveVariableValueModel.VariableType == ParameterVariableTypeEnum.ChartName)
                        {
                            // A scale of 100 is written as an empty string and any other scale as
                            // its number, so 150 becomes "150".
                            var parameterValue = new VariableCodeExcelChart()
                            {
                                Range = findParameter.WorksheetLocation,
                                ReportId = reportId,
                                SheetId = sheetId,
                                Scale = saveVariableValueModel.ImageScale == 100 ? string.Empty : saveVariableValueModel.ImageScale.ToString()
                            };
                            parsedValue = JsonConvert.SerializeObject(parameterValue);
                        }
                        if (saveVariableValueModel.VariableType == ParameterVariableTypeEnum.Image)
                        {
                            // Besides range and scale, which follow the chart rules, the
                            // screenshot code keeps the variable's transparency and image type.
                            var screenshotVariable = new VariableCodeExcelScreenshot()
                            {
                                Range = findParameter.WorksheetLocation,
                                ReportId = reportId,
                                SheetId = sheetId,
                                Scale = saveVariableValueModel.ImageScale == 100 ? string.Empty : saveVariableValueModel.ImageScale.ToString(),
                                ImageTransparency = saveVariableValueModel.ImageTransparency,
                                ImageType = saveVariableValueModel.ImageType
                            };
                            parsedValue = JsonConvert.SerializeObject(screenshotVariable);
                        }
                    }
                    else
                    {
                        // Names that match no variable, or that match a parameter with a
                        // non-variable value, become a plain parameter reference. For example,
                        // "%param:Region%" for an ordinary parameter Region produces a parameter
                        // code naming "Region".
                        var parameterObj = new VariableCodeParameter()
                        {
                            Parameter = parameterName
                        };

                        parsedValue = JsonConvert.SerializeObject(parameterObj);
                    }
                    // Every occurrence of this identifier receives the value worked out above: a
                    // JSON code, or the bare name for the variable types the branches above do not
                    // handle.
                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, parsedValue);
                }

                if (token.Type == "screenshot")
                {
                    // Expects the token code to be a flat JSON object of strings. Nested values or
                    // a non-JSON code cause an exception.
                    var obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(token.VariableCode);

                    string value;
                    // Tokens already marked with IsConfigured are written back unchanged, so
                    // running the upgrade on text that was already upgraded does not rewrite them.
                    if (!obj.ContainsKey("IsConfigured"))
                    {
                        // Only the "range" and "scale" keys are read, and keys are case-sensitive.
                        // Any other key is dropped. The scale defaults to the string "100" here
                        // rather than the empty string used for variable screenshots, so
                        // {"range":"A1:C5"} gives range "A1:C5" and scale "100".
                        value = JsonConvert.SerializeObject(new VariableCodeExcelScreenshot()
                        {
                            ReportId = reportId,
                            SheetId = sheetId,
                            Range = obj.GetValueOrDefault("range", ""),
                            Scale = obj.GetValueOrDefault("scale", "100"),
                        });
                    }
                    else
                    {
                        value = token.VariableCode;
                    }

                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, value);
                }

                if (token.Type == "image")
                {
                    // The same rules as the screenshot branch apply: a flat JSON object of
                    // strings, an unchanged write-back when IsConfigured is present, and the
                    // defaults "" for range and "100" for scale. The only difference is that the
                    // result is an image code.
                    var obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(token.VariableCode);

                    string value;
                    if (!obj.ContainsKey("IsConfigured"))
                    {
                        value = JsonConvert.SerializeObject(new VariableCodeExcelImage()
                        {
                            ReportId = reportId,
                            SheetId = sheetId,
                            Range = obj.GetValueOrDefault("range", ""),
                            Scale = obj.GetValueOrDefault("scale", "100"),
                        });
                    }
                    else
                    {
                        value = token.VariableCode;
                    }

                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, value);
                }

                if (token.Type == "cellvalue")
                {
                    // An invalid or nested JSON code throws here, as in the screenshot and image
                    // branches.
                    var obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(token.VariableCode);

                    string value;
                    if (!obj.ContainsKey("IsConfigured"))
                    {
                        // Cell values carry no scale, so only the range is taken from the legacy
                        // code.
                        value = JsonConvert.SerializeObject(new VariableCodeExcelValue()
                        {
                            ReportId = reportId,
                            SheetId = sheetId,
                            Range = obj.GetValueOrDefault("range", ""),
                        });
                    }
                    else
                    {
                        value = token.VariableCode;
                    }

                    result.TokenizedText = result.TokenizedText.Replace(token.Identifier, value);
                }
            }

            // The replacements are applied one after another to the same text, in the order the
            // tokens were parsed.
            return result.TokenizedText;
        }

        /// <summary>
        /// The ZipArchive constructor used here does not leave the stream open, so the caller's
        /// stream is disposed once the restore finishes or fails.
        /// </summary>
        public async Task Restore(Stream stream)
        {
            _logger.LogCall(this);

            // The archive stays open until the restore is complete because report source files are
            // read from it in the middle of the import.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var legacySaveModel = new ReportWORQSaveModel();
                // The legacy model must be filled before the import starts; RestoreLegacyDatabase
                // reads its recipients, reports, jobs and global parameters.
                legacySaveModel.LoadFromZip(zip);
                // Perform the heavy lifting of restoring the database and related V4 data
                await RestoreLegacyDatabase(legacySaveModel, zip);
            }
        }
    }
}
