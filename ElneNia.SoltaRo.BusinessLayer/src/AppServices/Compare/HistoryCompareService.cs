/*
 * Compares an expected and an actual job execution database and gathers every difference as checks
 * in a HistoryCompareResult. Compare checks the global job info first, then matches runtime jobs
 * by unique name, using ListCompareResult to report names found on only one side. For each matched
 * job it compares result fields, the output file lists, the contents of spreadsheet, PDF and
 * PowerPoint outputs through the format comparers, and distribution entries field by field.
 * GetContent is a separate helper that reads a JSON file into a typed object.
 */
using System;
using System.IO;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare
{
    public static class HistoryCompareService
    {

        /// <summary>
        /// Only runtime jobs present in both databases get detailed checks; a job on one side only
        /// is reported just once, under its own name as the group.
        /// </summary>
        public static HistoryCompareResult Compare(IJobExecutionDatabase expectedJobDatabase, IJobExecutionDatabase actualJobDatabase)
        {
            HistoryCompareResult result = new HistoryCompareResult();

            var expected = expectedJobDatabase.GetJobInfo();
            var expectedRuntimeJobHistory = expectedJobDatabase.GetRuntimeJobHistory();
            var actual = actualJobDatabase.GetJobInfo();
            var actualRuntimeJobHistory = actualJobDatabase.GetRuntimeJobHistory();

            // Job-level checks are grouped under "Global", while per-job checks below use the
            // job's unique name as their group.
            result.AddCheck("Global", "Check JobId", actual.SourceJobId, expected.SourceJobId);
            result.AddCheck("Global", "Check Name", actual.Name, expected.Name);
            result.AddCheck("Global", "Check Success", actual.Success.ToString(), expected.Success.ToString());
            result.AddCheck("Global", "Check Warnings", actual.Warnings.ToString(), expected.Warnings.ToString());
            result.AddCheck("Global", "Check Status", actual.Status, expected.Status);
            // ErrorDetails are joined into one comma-separated string, so both order and content
            // must match.
            result.AddCheck("Global", "Check ErrorDetails", actual.ErrorDetails.ToDelimitedList(", "), expected.ErrorDetails.ToDelimitedList(", "));

            // Names that are duplicated on either side collapse to a single entry in
            // ListCompareResult, so duplicates are not reported as extra or missing.
            ListCompareResult jobNameResult = new ListCompareResult(expectedRuntimeJobHistory.Select(x => x.RuntimeJobModel.UniqueName).ToList(),
                actualRuntimeJobHistory.Select(x => x.RuntimeJobModel.UniqueName).ToList());
            jobNameResult.ExtraItems.ForEach(x => result.AddCheck(x, "Check Job Folder Exists", $"Runtime job '{x}' should not exist."));
            jobNameResult.MissingItems.ForEach(x => result.AddCheck(x, "Check Job Folder Exists", $"Runtime job '{x}' is missing."));

            foreach (var expectedJobItem in expectedRuntimeJobHistory)
            {
                // If several actual jobs share a unique name, only the first one is compared.
                var actualJobItem = actualRuntimeJobHistory.FirstOrDefault(x => x.RuntimeJobModel.UniqueName == expectedJobItem.RuntimeJobModel.UniqueName);
                if (actualJobItem != null)
                {
                    var group = expectedJobItem.RuntimeJobModel.UniqueName;
                    result.AddCheck(group, $"Check Job Folder Exists'");

                    var actualResult = actualJobItem.JobResult;
                    var expectedResult = expectedJobItem.JobResult;

                    result.AddCheck(group, "Check Job Name", expectedResult.Name, actualResult.Name);
                    result.AddCheck(group, "Check Job NameForLogging", expectedResult.NameForLogging, actualResult.NameForLogging);
                    result.AddCheck(group, "Check Job OutputFileName", expectedResult.OutputFileName, actualResult.OutputFileName);
                    result.AddCheck(group, "Check Job Success", expectedResult.Success.ToString(), actualResult.Success.ToString());
                    result.AddCheck(group, "Check Job HasCalcWarnings", expectedResult.HasCalcWarnings.ToString(), actualResult.HasCalcWarnings.ToString());
                    // Each exception is cut at its "TRACE" marker before joining, so stack traces
                    // that differ between runs do not fail the check.
                    result.AddCheck(group, "Check Job Exceptions", expectedResult.Exceptions.Select(TrimException).ToDelimitedList(", "), actualResult.Exceptions.Select(TrimException).ToDelimitedList(", "));
                    result.AddCheck(group, "Check Job State", expectedResult.State.ToString(), actualResult.State.ToString());
                    result.AddCheck(group, "Check Job Status", expectedResult.Status, actualResult.Status);
                    result.AddCheck(group, "Check Job ExceptionCellTriggered", expectedResult.ExceptionCellTriggered.ToString(), actualResult.ExceptionCellTriggered.ToString());
                    result.AddCheck(group, "Check Job HasExceptionCell", expectedResult.HasExceptionCell.ToString(), actualResult.HasExceptionCell.ToString());

                    ListCompareResult outputFilesResult = new ListCompareResult(expectedResult.OutputFiles, actualResult.OutputFiles);
                    outputFilesResult.ExtraItems.ForEach(x => result.AddCheck(x, "Check Output Exists", $"Output file '{x}' should not exist."));
                    outputFilesResult.MissingItems.ForEach(x => result.AddCheck(x, "Check Output Exists", $"Output file '{x}' is missing."));

                    // Only files listed on both sides reach the content comparison; one-sided
                    // files were already reported just above.
                    foreach (var outputFile in expectedResult.OutputFiles)
                    {
                        if (actualResult.OutputFiles.Any(x => x == outputFile))
                        {
                            // Lower-casing the extension lets ".PDF" or ".Xlsx" pick the same
                            // comparer; any other extension is checked for presence only.
                            var ext = Path.GetExtension(outputFile).ToLower();
                            if (ext == ".xlsx" || ext == ".xlsm" || ext == ".pdf" || ext == ".pptx")
                            {
                                var actualFile = actualJobDatabase.GetRuntimeJobOutputFile(actualJobItem.EntryBasePath, outputFile);
                                var expectedFile = expectedJobDatabase.GetRuntimeJobOutputFile(expectedJobItem.EntryBasePath, outputFile);
                                var actualStream = actualFile.SourceStream;
                                var expectedStream = expectedFile.SourceStream;
                                // The two null checks are independent, so if both streams are
                                // missing, two checks are added for the same file.
                                if (expectedStream == null)
                                {
                                    result.AddCheck(group, outputFile, $"Expected file '{outputFile}' is missing");
                                }
                                if (actualStream == null)
                                {
                                    result.AddCheck(group, outputFile, $"Actual file '{outputFile}' is missing");
                                }
                                // The format comparer runs only when both streams exist, and each
                                // difference it returns becomes its own check under the job group
                                // and file name.
                                if (expectedStream != null && actualStream != null)
                                {
                                    if (ext == ".xlsx" || ext == ".xlsm")
                                    {
                                        ExcelCompare.Compare(expectedStream, actualStream).ForEach(x => result.AddCheck(group, outputFile, x));
                                    } 
                                    else if (ext == ".pdf")
                                    {
                                        PDFCompare.Compare(expectedStream, actualStream).ForEach(x => result.AddCheck(group, outputFile, x));
                                    }
                                    else if (ext == ".pptx")
                                    {
                                        PowerPointCompare.Compare(expectedStream, actualStream).ForEach(x => result.AddCheck(group, outputFile, x));
                                    }
                                }
                            }
                        }
                    }
                    var actualDistributionDetails = actualJobDatabase.GetRuntimeJobDistributionDetails(actualJobItem.EntryBasePath);
                    var expectedDistributionDetails = expectedJobDatabase.GetRuntimeJobDistributionDetails(expectedJobItem.EntryBasePath);
                    var actualDistributorIds = actualDistributionDetails.Select(x => x.DistributorId).ToList();
                    // Distributions are matched by DistributorId, so an id that appears several
                    // times on one side counts only once.
                    ListCompareResult distributionsResult = new ListCompareResult(expectedDistributionDetails.Select(x => x.DistributorId).ToList(), actualDistributorIds);
                    distributionsResult.ExtraItems.ForEach(x => result.AddCheck(group, $"Check Distribution '{x}' Entry", $"Distribution '{x}' should not exist."));
                    distributionsResult.MissingItems.ForEach(x => result.AddCheck(group, $"Check Distribution '{x}' Entry", $"Distribution for '{x}' is missing."));

                    foreach (var expectedDistribution in expectedDistributionDetails)
                    {
                        var actualDistribution = actualDistributionDetails.FirstOrDefault(x => x.DistributorId == expectedDistribution.DistributorId);
                        if (actualDistribution != null)
                        {
                            result.AddCheck(group, $"Check Distribution '{expectedDistribution.DistributorId}' Entry");

                            // Only keys from the expected entry are compared; a key found only in
                            // the actual entry produces no check.
                            foreach (var fieldKey in expectedDistribution.DistributorFields.Keys)
                            {
                                // Either value may be null when the key is absent, which is why
                                // the replacements below use ?. and skip null values.
                                var expectedValue = expectedDistribution.DistributorFields.GetValueOrNull(fieldKey); 
                                var actualValue = actualDistribution.DistributorFields.GetValueOrNull(fieldKey);

                                // Every image key found in a field value is replaced by "[IMAGE]",
                                // so image identifiers that differ between runs still compare
                                // equal.
                                foreach(var imageKey in expectedDistribution.ImageStreams.Keys)
                                {
                                    expectedValue = expectedValue?.Replace(imageKey, "[IMAGE]");
                                }
                                foreach(var imageKey in actualDistribution.ImageStreams.Keys)
                                {
                                    actualValue = actualValue?.Replace(imageKey, "[IMAGE]");
                                }

                                if (expectedDistribution.DistributorId == "file" && fieldKey == "OutputFilePath")
                                {
                                    //We are going to compare from the index in the path - since that is the only meaningful comparison - the full path will never be the same when testing on any different machine
                                    //Get the position of the relative path, and then compare from each value to the end
                                    if (expectedValue?.Contains("\\Repository\\..") == true)
                                    {
                                        // Keeps everything from the marker to the end, e.g.
                                        // "C:\a\Repository\..\out\r.xlsx" becomes
                                        // "\Repository\..\out\r.xlsx"; a value without the marker
                                        // is compared in full.
                                        expectedValue = expectedValue.Substring(expectedValue.IndexOf("\\Repository\\.."));
                                    }
                                    if (actualValue?.Contains("\\Repository\\..") == true)
                                    {
                                        actualValue = actualValue.Substring(actualValue.IndexOf("\\Repository\\.."));
                                    }
                                }

                                result.AddCheck(group, $"Check Distribution '{expectedDistribution.DistributorId}.{fieldKey}' ", expectedValue, actualValue);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the text before the first "TRACE", e.g. "Boom TRACE at X" gives "Boom "; a null
        /// message gives an empty string and a message without the marker is returned unchanged.
        /// </summary>
        private static String TrimException(String message)
        {
            if (message == null) return string.Empty;
            var index = message.IndexOf("TRACE");
            if (index < 0) return message;
            return message.Substring(0, index);
        }

        /// <summary>
        /// Throws before reading if the path does not exist; otherwise it reads the file through a
        /// MemoryStream and deserializes it with Json.NET using the KnownTypesBinder settings.
        /// </summary>
        public static T GetContent<T>(string path)
        {
            if(!File.Exists(path))
            {
                throw new Exception($"Missing expected file '{path}'");
            }

            using (var stream = new MemoryStream())
            { 
                stream.LoadFromFile(path);
                return JsonConvert.DeserializeObject<T>(stream.ReadContents(), KnownTypesBinder.JsonSettings);
            }
        }
    }
}
