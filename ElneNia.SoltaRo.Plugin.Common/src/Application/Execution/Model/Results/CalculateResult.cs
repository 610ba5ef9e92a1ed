using System.Text;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;

/// <summary>
/// The outcome of calculating one report: what each datasource calculation service returned, how
/// long it took, and the formulas the evaluator found.
/// </summary>
public class CalculateResult
{
	public CalculateResult(IEvaluatorService evaluatorService, TimeSpan elapsed, List<IDatasourceCalculateResult> datasourceCalculateResults)
	{
		Elapsed = elapsed;
		DatasourceCalculateResults = datasourceCalculateResults ?? new List<IDatasourceCalculateResult>();
		var (resultCount, missCount) = evaluatorService?.Formulas?.GetFormulaCount() ?? (0, 0);
		FormulaResultCount = resultCount;
		FormulaMissCount = missCount;
	}

	public TimeSpan Elapsed { get; }
	public List<IDatasourceCalculateResult> DatasourceCalculateResults { get; }
	public int FormulaResultCount { get; }
	public int FormulaMissCount { get; }

	public List<Exception> Exceptions => DatasourceCalculateResults.Where(x => x?.Exceptions != null).SelectMany(x => x.Exceptions).ToList();

	public bool HasWarnings => Exceptions.Any();

	/// <summary>
	/// True when any service changed the workbook.
	/// </summary>
	public bool WorkbookModified => DatasourceCalculateResults.Any(x => x?.WorkbookModified == true);

	/// <summary>
	/// One line per exception, then the services' additional details.
	/// </summary>
	public string ErrorsReport
	{
		get
		{
			var report = new StringBuilder();
			foreach (var exception in Exceptions)
				report.AppendLine(exception.Message);
			foreach (var details in DatasourceCalculateResults.Select(x => x?.AdditionalReportDetails).Where(x => !string.IsNullOrEmpty(x)))
				report.AppendLine(details);
			return report.ToString();
		}
	}
}
