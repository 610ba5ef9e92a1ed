/*
 * Reads a stored job execution archive through the base reader and turns its named entries into
 * job info, test results, log reports, per-run history, output files and distribution details.
 * Entries are found by a folder path and a filename. A run lives under a root path whose
 * "/Assets", "/Output" and "/Distribution" subfolders hold its parts. GetRuntimeJobHistory finds
 * those roots, and its returned paths are the ones the other per-run methods expect.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History
{
    /// <summary>
    /// Only reads; each method builds a new object or list from the entries on every call.
    /// </summary>
    public class SqlLiteJobExecutionDatabase : SqlLiteDatabaseReaderWriter, IJobExecutionDatabase
    {
        public SqlLiteJobExecutionDatabase(string filename, IDisposableSessionFolder disposableSessionFolder, ILogger logger)
            : base(filename, disposableSessionFolder, logger) { }

        public SaveJobInfoEntry GetJobInfo()
        {
            // The empty path addresses the archive's top level; null is returned when the entry is
            // missing.
            return GetFileEntry(string.Empty, "jobinfo.json")?.GetContent<SaveJobInfoEntry>();
        }

        public HistoryCompareResult GetJobTestResults()
        {
            return GetFileEntry(string.Empty, "test_results.json")?.GetContent<HistoryCompareResult>();
        }

        public string GetJobLogReport()
        {
            // Several log reports are joined with a blank line between them.
            return GetFileEntries(string.Empty, "logreport.txt").Select(x => x.GetContent()).ToDelimitedList(Environment.NewLine + Environment.NewLine);
        }

        public List<RuntimeJobHistory> GetRuntimeJobHistory()
        {
            var result = new List<RuntimeJobHistory>();
            // All entries are loaded once and then searched in memory for each run.
            var allEntries = GetFileEntries();
            foreach(var entry in allEntries.Where(x => x.Filename == "runtimejob.json"))
            {
                // The run's root is the runtimejob.json folder with "/Assets" removed, so
                // "jobs/1/Assets" gives "jobs/1", "jobs/1/Assets" and "jobs/1/Distribution".
                var path = entry.Path.Replace("/Assets", string.Empty);
                var assetsPath = path + "/Assets";
                var distributionPath = path + "/Distribution";
                var runtimeJob = entry.GetContent<RuntimeJobV5>();
                var runtimeResult = allEntries.FirstOrDefault(x => x.Path == assetsPath && x.Filename == "result.json")?.GetContent<SaveRuntimeJobResult>();
                var outline = allEntries.FirstOrDefault(x => x.Path == assetsPath && x.Filename == "outline.json")?.GetContent<List<BookmarkOutline>>();
                // StartsWith also takes logs from subfolders under the distribution folder, one
                // per distributor.
                var distroLogs = allEntries.Where(x => x.Path.StartsWith(distributionPath) && x.Filename == "distribution_history.json").Select(x => x.GetContent<DistributionLogEntry>()).ToList();

                // A run is listed only when both its job and its result were found; a missing
                // outline is passed on as null.
                if (runtimeJob != null && runtimeResult != null)
                {
                    var history = new RuntimeJobHistory(path, runtimeJob, runtimeResult, distroLogs, outline);
                    result.Add(history);
                }

            }

            // Runs are returned in the order their results record, not in archive order.
            result = result.OrderBy(x => x.JobResult.Order).ToList();
            return result;
        }

        public string GetRuntimeJobLogReport(string path)
        {
            return GetFileEntries(path + "/Assets", "logreport.txt").Select(x => x.GetContent()).ToDelimitedList(Environment.NewLine + Environment.NewLine);
        }

        public ISendFile GetRuntimeJobOutputFile(string path, string filename)
        {
            // A missing file throws here, unlike the job-level getters, which return null.
            var outputFile = GetFileEntry(path + "/Output", filename)
                ?? throw new Exception($"Missing output file '{filename}'");

            return new SendFile
            {
                OutputFileName = outputFile.Filename,
                SourceStream = new MemoryStream(outputFile.GetFileData()),
                FileType = SendFile.GetFileType(outputFile.Filename)
            };
        }

        public List<ISendFile> GetRuntimeJobOutputFiles(string path)
        {
            return GetFileEntries(path + "/Output").Select(x => new SendFile
            {
                OutputFileName = x.Filename,
                SourceStream = new MemoryStream(x.GetFileData()),
                FileType = SendFile.GetFileType(x.Filename)
            }).ToList<ISendFile>();
        }

        public List<DistributionDetails> GetRuntimeJobDistributionDetails(string path)
        {
            // Every distribution_details.json under the run's distribution folder yields one
            // details object.
            var allEntries = GetFileEntries(path + "/Distribution", null, true);
            var allDetails = allEntries.Where(x => x.Filename == "distribution_details.json").Select(x => x.GetContent<DistributionDetails>()).ToList();

            foreach(var detailItem in allDetails)
            {
                // Keys are the image filenames without ".png", so "page1.png" becomes "page1"; two
                // images with the same key make ToDictionary throw.
                detailItem.ImageStreams = allEntries.Where(x => x.Path.StartsWith(path + "/Distribution/" + detailItem.DistributorId + "/Streams"))
                    .ToDictionary(x => x.Filename.Replace(".png", string.Empty), x => (Stream)new MemoryStream(x.GetFileData()));
            }

            return allDetails;
        }
    }
}
