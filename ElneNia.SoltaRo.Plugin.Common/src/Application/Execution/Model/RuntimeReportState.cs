/*
 * Keeps the per-run outcome of a report: success and exception-cell flags, the calculation result
 * and the output stream. None of it is serialized.
 */
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeReportState
{
    public bool ExcludeFromOutput { get; set; }
    public bool Success { get; set; }

    /// <summary>
    /// The report counts as output only if it succeeded, its stream has content and it is not
    /// excluded.
    /// </summary>
    public bool HasValidOutputFile => Success && OutputFileStream.HasContent() && !ExcludeFromOutput;

    public bool ExceptionCellTriggered { get; set; }
    public bool HasExceptionCell { get; set; }
    public CalculateResult ReportCalcResult { get; set; }
    public Stream OutputFileStream { get; set; }

    public void CleanUpExecutionReferences()
    {
        // Drops the stream reference once the run is over.
        OutputFileStream = null;
    }
}
