/*
 * Builds the list of files a job sends. Each generated output is named from the job's tokenized
 * output file name, with an extension that matches its file type. Macro-enabled Excel outputs are
 * re-saved as plain Xlsx when the target extension is .xlsx. Extra files listed in the job's
 * distribution metadata are then loaded through source report providers, and a failure to load one
 * is added to the caller's errors list instead of being thrown. If zipping is enabled, every file
 * not matched by the exclusion list is moved into one zip archive.
 */
using Aspose.Cells;
using DidiSoft.Pgp;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Zip;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner
{
    public partial class JobExecutor : IJobExecutor
    {
        private async Task<List<ISendFile>> GenerateZipFile(RuntimeJobV5 job, StreamFactory streamFactory, TempFileService tempFileService, Microsoft.Extensions.Logging.ILogger logger, List<OutputFile> filesToSend, List<Exception> errors)
        {
            ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job.JobFileDistributionMetadata additionalFilesMetadata = job.JobMetadata.GetMetadata<ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job.JobFileDistributionMetadata>();
            ElneNia.SoltaRo.BusinessLayer.Execution.Zip.IZipService zipService = GetZipService(streamFactory, tempFileService);
            List<ISendFile> outputFiles = new List<ISendFile>();
            string outputFilename = GetTokenizedOutputFileName(job, logger);
            foreach (OutputFile sourceFile in filesToSend)
            {
                // The name and extension are split again for each file, so an extension chosen for
                // an earlier file never carries over to the next one.
                string outputFileNameWithoutExtension = Path.GetFileNameWithoutExtension(outputFilename);
                string outputFileExtension = Path.GetExtension(outputFilename).ToLower();
                // Only the output types' extensions are treated as real extensions; anything else
                // is kept as part of the base name, so "Sales.v2" stays whole and gets a type
                // extension appended.
                if (outputFileExtension != ".pdf" && outputFileExtension != ".html" && outputFileExtension != ".xlsx" && outputFileExtension != ".xlsm" && outputFileExtension != ".csv" && outputFileExtension != ".pptx")
                {
                    outputFileNameWithoutExtension = outputFilename;
                    outputFileExtension = "";
                }

                // These checks run in order. The first one turns an empty extension into .csv, so
                // after it only a type mismatch changes the extension. For example, "Monthly" for
                // a Pdf file goes to .csv and then to .pdf. "Monthly.pdf" for an Excel file
                // becomes .xlsx, while "Monthly.xlsm" for an Excel file stays .xlsm. A file whose
                // type matches none of these checks keeps the configured extension, or .csv if
                // none was given.
                if (string.IsNullOrEmpty(outputFileExtension) || (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.CSV && outputFileExtension != ".csv"))
                {
                    outputFileExtension = ".csv";
                }

                if (string.IsNullOrEmpty(outputFileExtension) || (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.HTML && outputFileExtension != ".html"))
                {
                    outputFileExtension = ".html";
                }

                if (string.IsNullOrEmpty(outputFileExtension) || (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.Pdf && outputFileExtension != ".pdf"))
                {
                    outputFileExtension = ".pdf";
                }

                if (string.IsNullOrEmpty(outputFileExtension) || (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.Pptx && outputFileExtension != ".pptx"))
                {
                    outputFileExtension = ".pptx";
                }

                if (string.IsNullOrEmpty(outputFileExtension) || (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.Excel && outputFileExtension != ".xlsx" && outputFileExtension != ".xlsm"))
                {
                    outputFileExtension = ".xlsx";
                }

                if (sourceFile.FileType == ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.Excel)
                {
                    // The workbook is loaded only to read HasMacro and, when needed, to re-save
                    // it.
                    Aspose.Cells.Workbook wb = AsposeUtils.LoadFromStream(sourceFile.OutputFileStream);
                    bool hasMacro = wb.HasMacro;
                    // A macro workbook that is due to go out as .xlsx is saved again in Xlsx
                    // format, and that new stream replaces the source stream.
                    if (outputFileExtension == ".xlsx" && hasMacro)
                    {
                        /* covert from file type .xlsm to .xlsx */
                        MemoryStream stream = streamFactory.CreateStream();
                        if (wb.Worksheets.Count > 0)
                        {
                            wb.Save(stream, Aspose.Cells.SaveFormat.Xlsx);
                            // The stream is rewound so the copy below starts from its first byte
                            // rather than from where Save left it.
                            stream.Rewind();
                            sourceFile.OutputFileStream = stream;
                        }
                        else
                        {
                            // A workbook with no worksheets is skipped entirely, so this file has
                            // no entry in the returned list.
                            logger.LogWarning(sourceFile.Title + " cannot be sent because it does not contain any worksheets");
                            continue;
                        }
                    }
                    else if (outputFileExtension == ".xlsm" && !hasMacro)
                    {
                        // An .xlsm name on a workbook without macros is sent as .xlsx. Only the
                        // name changes; the stream is left as it is.
                        outputFileExtension = ".xlsx";
                    }
                }

                // Each file gets its own stream from the factory, and the added SendFile points to
                // that stream.
                MemoryStream outputFileStream = streamFactory.CreateStream();
                await sourceFile.OutputFileStream.CopyToAsync(outputFileStream, true);
                outputFiles.Add(new ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.SendFile
                {
                    SourceStream = outputFileStream,
                    OutputFileName = outputFileNameWithoutExtension + outputFileExtension,
                    FileType = sourceFile.FileType
                });
                logger.LogDebug("   sourceFile is: " + sourceFile.Title);
                logger.LogDebug("   Output file name  is: " + outputFileNameWithoutExtension + outputFileExtension);
            }

            // Each extra file is loaded on its own, so one missing file is recorded and logged
            // while the rest are still added.
            foreach (SourceFileDescriptor fileToInclude in additionalFilesMetadata.AdditionalFiles)
            {
                try
                {
                    LoadReportResult result = await _sourceReportService.GetReportProvider(fileToInclude.ProviderInstanceId, _pluginServiceProviderHost)
                        .LoadReport(streamFactory, fileToInclude);
                    outputFiles.Add(new ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.SendFile
                    {
                        SourceStream = result.Stream,
                        OutputFileName = result.ReportFile.Filename,
                        FileType = ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.SendFile.GetFileType(result.ReportFile.Filename)
                    });
                    logger.LogDebug("   Additional File is: " + result.ReportFile.GetDisplayPath(_sourceReportRepositoryService));
                }
                catch (Exception exception)
                {
                    errors.Add(new Exception("Missing additional file: " + fileToInclude.GetDisplayPath(_sourceReportRepositoryService), exception));
                    logger.LogError("Missing additional file: " + fileToInclude.GetDisplayPath(_sourceReportRepositoryService));
                }
            }

            if (additionalFilesMetadata.ZipOutput)
            {
                // The exclusion text is split on semicolons, lowercased and trimmed, and empty
                // entries are dropped. For example, "Summary; .PDF;" gives ["summary", ".pdf"].
                // Any file whose lowercased name contains one of these entries stays outside the
                // zip.
                System.Collections.Generic.List<string> zipFileOutputExclusionsList = additionalFilesMetadata.ZipFileOutputExclusion?.Trim().ToLower().Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new System.Collections.Generic.List<string>();
                // The loop runs over a copy because matching files are removed from outputFiles
                // while it goes.
                System.Collections.Generic.List<ISendFile> filesTempForZip = outputFiles.ToList();
                System.Collections.Generic.List<ISendFile> filesForZip = new System.Collections.Generic.List<ISendFile>();
                foreach (var sendFile in filesTempForZip)
                {
                    if (!zipFileOutputExclusionsList.Any(x => sendFile.OutputFileName.ToLower().Contains(x)))
                    {
                        filesForZip.Add(sendFile);
                        outputFiles.Remove(sendFile);
                    }
                }

                // ZipFiles is called even when no files were selected, but the archive is only
                // added when there was at least one file.
                MemoryStream zippedFilesMemoryStream = zipService.ZipFiles(filesForZip);
                if (filesForZip.Count > 0)
                {
                    // A single zipped file names the archive after itself, so "Q1.pdf" gives "Q1"
                    // plus the zip extension. Two or more files use the job name instead.
                    var filename = filesForZip.Count == 1 ? System.IO.Path.GetFileNameWithoutExtension(filesForZip[0].OutputFileName) + zipService.Extension : job.Name + zipService.Extension;
                    outputFiles.Add(new ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.SendFile
                    {
                        SourceStream = zippedFilesMemoryStream,
                        OutputFileName = filename,
                        FileType = ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.JobStepOutputFileType.PdfAndHtml
                    });
                }
            }

            return outputFiles;
        }
    }
}
