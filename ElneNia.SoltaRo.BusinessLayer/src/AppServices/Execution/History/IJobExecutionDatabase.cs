/*
 * Declares a disposable archive database for one job execution, joining archive reader, writer and
 * file roles with getters for job info, test compare results, the log report and runtime job
 * history. Runtime job logs, output files and distribution details are read by path.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History
{
    public interface IJobExecutionDatabase : IArchiveDatabaseReader, IArchiveDatabaseFile, IDisposable, IArchiveDatabaseWriter
    {
        SaveJobInfoEntry GetJobInfo();

        HistoryCompareResult GetJobTestResults();

        string GetJobLogReport();

        List<RuntimeJobHistory> GetRuntimeJobHistory();

        string GetRuntimeJobLogReport(string path);

        List<ISendFile> GetRuntimeJobOutputFiles(string path);

        ISendFile GetRuntimeJobOutputFile(string path, string filename);

        List<DistributionDetails> GetRuntimeJobDistributionDetails(string path);
    }
}
