/*
 * Turns one design sheet's metadata into values, diagnostics and labels written into an Aspose
 * worksheet. The constructor clones the sheet's metadata rows, columns, cells and criteria and
 * merges the sheet filters. LoadTupleTable then builds tuples into TupleTable, LoadTupleData
 * fetches report data through IAdaptiveAPI and spreads the responses across those tuples, and
 * DistributeData writes the results into cells, hides zero rows or columns and places labels. Each
 * step reads the TupleTable the step before it fills, so they run in that order. Failed queries
 * are kept in Queries and Exceptions, and the load goes on after them.
 */
using Aspose.Cells;
using Aspose.Cells.Properties;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Exceptions;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Telemetry;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ElementExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

public class DesignSheetService
{
	private readonly AdaptiveMetadata _metadata;
	/// <summary>
	/// Kept only to feed the sheet-spec text built in the constructor; the merged filter set used
	/// for queries lives in _filters.
	/// </summary>
	private readonly List<Element> _userDefaults;
	private readonly List<Element> _filterOverrides;
	private readonly bool _diagnosticsMode;
	private readonly ILogger _logger;
	private readonly IAdaptiveAPI _adaptiveApi;
	private readonly DesignSheetInfo _designSheet;
	private readonly Worksheet _sheet;
	/// <summary>
	/// Only axis entries typed MetaData are kept here; Label entries are read straight from
	/// _designSheet in DistributeData.
	/// </summary>
	private readonly List<AxisElement> _metadataCells;
	private readonly List<AxisElement> _metadataRows;
	private readonly List<AxisElement> _metadataCols;
	private readonly List<Element> _metadataFilters;
	/// <summary>
	/// Merged result of GetSheetFilters, added to every tuple and handed to the crosstab parser and
	/// label service.
	/// </summary>
	private readonly List<Element> _filters;
	/// <summary>
	/// Holds the same instance as _logger, typed as IArchiveLogger so debug artifacts can be saved
	/// as named items.
	/// </summary>
	private readonly IArchiveLogger? _reportLogger;
	private readonly CancellationToken _cancellationToken;
	/// <summary>
	/// Logs print this name beside the worksheet's current name, which each method reads again from
	/// _sheet.
	/// </summary>
	private readonly string _sheetName;
	/// <summary>
	/// Tuples are added by LoadTupleTable, receive data in LoadTupleData and are read back in
	/// DistributeData.
	/// </summary>
	public AITupleList TupleTable { get; }
	/// <summary>
	/// Grows by one entry per query issued, skipped or failed in LoadTupleData; the run summary is
	/// built from it.
	/// </summary>
	public List<TelemetryQuery> Queries { get; set; } = new List<TelemetryQuery>();
	public List<Exception> Exceptions { get; set; } = new List<Exception>();

	public DesignSheetService(IAdaptiveAPI adaptiveApi, DesignSheetInfo designSheet, string sheetName, Worksheet sheet, AdaptiveMetadata metadata, List<Element> userDefaults,
		List<Element> workbookDefaults, List<Element> filterOverrides, bool diagnosticsMode, IArchiveLogger logger, CancellationToken cancellationToken)
	{
		_reportLogger = logger;
		_cancellationToken = cancellationToken;
		// A null or empty sheetName falls back to the worksheet's own name.
		_sheetName = string.IsNullOrEmpty(sheetName) ? sheet.Name : sheetName;
		_adaptiveApi = adaptiveApi;
		_designSheet = designSheet;
		_sheet = sheet;
		_metadata = metadata;
		_userDefaults = userDefaults;
		_filterOverrides = filterOverrides;
		_diagnosticsMode = diagnosticsMode;
		_logger = logger;
		_metadataCells = designSheet.Cells.Where(x => x.Type == AxisElementTypeEnum.MetaData).Select(x => x.Clone(false)).ToList();
		_metadataRows = designSheet.Rows.Where(x => x.Type == AxisElementTypeEnum.MetaData).Select(x => x.Clone(false)).ToList();
		_metadataCols = designSheet.Columns.Where(x => x.Type == AxisElementTypeEnum.MetaData).Select(x => x.Clone(false)).ToList();
		// A design sheet without Criteria gives an empty filter list rather than null.
		_metadataFilters = designSheet.Criteria?.AllElements.Select(x => x.Clone()).ToList() ?? new List<Element>();
		// Must run after _metadataFilters is set, because GetSheetFilters starts from that list.
		_filters = GetSheetFilters(userDefaults, workbookDefaults, filterOverrides);
		TupleTable = new AITupleList();

		var metadataText = Telemetry.TelemetrySheetSpec.ParseSheetSpec(_metadataRows, _metadataCols, _metadataCells, _userDefaults, _filterOverrides, _metadataFilters, _filters);
		_reportLogger?.LogItemDebug($"aoc_{_sheetName}_sheet_spec.xml", designSheet.XmlForLogging);
		_reportLogger?.LogItemDebug($"aoc_{_sheetName}_sheet_spec.txt", metadataText);
	}

	/// <summary>
	/// Builds one tuple for every metadata column × metadata row pair, then one for each metadata
	/// cell not already covered. Elements go in as sheet filters, then column, then row, then cell
	/// criteria. For example, 3 metadata rows and 2 metadata columns give 6 crosstab tuples; a
	/// metadata cell at one of those intersections adds its criteria to that tuple, and any other
	/// metadata cell gets a tuple of its own. The first failing tuple aborts the whole load with a
	/// wrapped exception.
	/// </summary>
	public void LoadTupleTable(DateTime reportDate, StratumMapService stratumMapService)
	{
		foreach (var col in _metadataCols)
		{
			foreach (var row in _metadataRows)
			{
				try
				{
					var tuple = new AITuple(_metadata, _sheet.Name, row.Location.CellAddressRow, col.Location.CellAddressCol);

					// Add Sheet Filters
					if (_filters.Count > 0)
						tuple.AddElements(_filters);

					// Down these crosstab's labels down into tuple
					tuple.AddElements(col.Criteria.AllElements);
					tuple.AddElements(row.Criteria.AllElements);

					// copy cell over
					var cell = _metadataCells.FirstOrDefault(x => x.Location.CellAddressRow == row.Location.CellAddressRow && x.Location.CellAddressCol == col.Location.CellAddressCol);
					if (cell != null)
						tuple.AddElements(cell.Criteria.AllElements);

					// run the tuple
					tuple.Commit(reportDate, stratumMapService);
					// The tuple is stored before its error is rethrown, so the table still holds
					// the failed tuple when the wrapped exception leaves this method.
					TupleTable.AddTuple(tuple);
					if (tuple.Exception != null)
						throw tuple.Exception;
				}
				catch (Exception ex)
				{
					// Rethrowing here ends both loops, so no later tuples are built.
					throw new Exception($"Error parsing row {row.Location.CellAddressRow} col {col.Location.CellAddressCol} on sheet '{_sheet.Name}'", ex);
				}
			}
		}

		foreach (var cell in _metadataCells)
		{
			try
			{
				// only parse if this has not been parsed in a Crosstab already
				if (TupleTable.ContainsLocation(cell.Location.CellAddressRow, cell.Location.CellAddressCol))
					continue;

				var tuple = new AITuple(_metadata, _sheet.Name, cell.Location.CellAddressRow, cell.Location.CellAddressCol);

				// Add Sheet Filters
				if (_filters.Count > 0)
					tuple.AddElements(_filters);

				// Down these crosstab's labels down into tuple
				var col = _metadataCols.FirstOrDefault(x => x.Location.CellAddressCol == cell.Location.CellAddressCol);
				if (col != null)
					tuple.AddElements(col.Criteria.AllElements);
				var row = _metadataRows.FirstOrDefault(x => x.Location.CellAddressRow == cell.Location.CellAddressRow);
				if (row != null)
					tuple.AddElements(row.Criteria.AllElements);

				// parse
				tuple.AddElements(cell.Criteria.AllElements);

				// run the tuple
				tuple.Commit(reportDate, stratumMapService);
				TupleTable.AddTuple(tuple);
				if (tuple.Exception != null)
					throw tuple.Exception;
			}
			catch (Exception ex)
			{
				// The address is formatted with Utility.GetCellAddress, unlike the numeric row/col
				// message of the crosstab pass.
				throw new Exception($"Error parsing {Utility.GetCellAddress(cell.Location.CellAddressRow, cell.Location.CellAddressCol, false)} on sheet '{_sheet.Name}'", ex);
			}
		}
	}

	/// <summary>
	/// Runs in two phases: crosstab queries from CrosstabParser, then the queries TupleTable builds
	/// for its tuples. Each response is handed to TupleTable.DistributeReportResponse, and the
	/// returned hit count goes to the progress delegate and the telemetry entry. A failing query is
	/// logged, its vectors are marked with the error, and the loop moves on to the next query. The
	/// cancellation check sits outside the try, so it is not caught by the per-query handler.
	/// </summary>
	public async Task LoadTupleData(Action<int>? progressUpdatedDelegate)
	{
		var currentSheetName = _sheet.Name;

		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Begin");
		var xTabParser = new CrosstabParser(_metadataRows, _metadataCols, _filters);
		List<AIReport> queries = xTabParser.GetQueries(_metadata);
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Crosstab count {queries.Count}");
		foreach (var query in queries)
		{
			_cancellationToken.CheckCancel();

			// Declared outside the try so the catch can mark these vectors with the error; it
			// stays null when GetVectors itself throws.
			List<AIVector>? requestVectors = null;
			try
			{
				requestVectors = query.GetVectors();
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: query request count {requestVectors.Count}");
				var projectedHits = TupleTable.GetProjectedHits(requestVectors);
				// Example: 25 projected hits out of 100 vectors gives 25%, below 30, so the query
				// is skipped and recorded as a telemetry entry carrying an exception. With zero
				// vectors the ratio is NaN, which fails the < 30 test, so the query is still sent.
				var projectedHitPercentage = 100.0 * projectedHits / requestVectors.Count;
				if (projectedHitPercentage < 30)
				{
					_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: skipping due to low hit count");
					Queries.Add(new TelemetryQuery("Crosstab Parser", query, new Exception($"Hit Count Too Low {projectedHitPercentage}")));
					continue;
				}

				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: issuing query");
				var response = await _adaptiveApi.GetReportData(query, _cancellationToken);
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: query complete response count: {response.Count}");
				var hitCount = TupleTable.DistributeReportResponse(requestVectors, response);
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: DistributeReportResponse hit count: {hitCount}");
				progressUpdatedDelegate?.Invoke(hitCount);
				Queries.Add(new TelemetryQuery("Crosstab Parser", query, response, hitCount));
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Original {_sheetName} Current {currentSheetName}  - Crosstab LoadTupleData error");
				if (requestVectors != null)
					TupleTable.DistributeReportResponseError(requestVectors, ex);
				Exceptions.Add(ex);
				Queries.Add(new TelemetryQuery("Crosstab Parser", query, ex));
			}
		}

		// Only the most recent query's log is saved, and its file name carries the running query
		// count.
		if (Queries.Any())
			_reportLogger?.LogItemDebug($"aoc_{_sheetName}_calc_query_{Queries.Count}.txt", Queries.Last().Log);

		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Crosstab complete");

		// Built after the crosstab phase has distributed its data, so TupleTable builds these
		// queries from its tuples in that state.
		var queriesTuples = TupleTable.GetTupleQueries(_metadata);
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Tuple count {queriesTuples.Count}");
		foreach (var query in queriesTuples)
		{
			_cancellationToken.CheckCancel();

			List<AIVector>? requestVectors = null;
			try
			{
				requestVectors = query.GetVectors();
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Tuple request count {requestVectors.Count}");
				var response = await _adaptiveApi.GetReportData(query, _cancellationToken);
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Tuple complete response count: {response.Count}");
				var hitCount = TupleTable.DistributeReportResponse(requestVectors, response);
				_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: Tuple hit count: {hitCount}");
				progressUpdatedDelegate?.Invoke(hitCount);
				Queries.Add(new TelemetryQuery("Tuple Table", query, response, hitCount));
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Original {_sheetName} Current {currentSheetName}  - Tuple LoadTupleData error");
				if (requestVectors != null)
					TupleTable.DistributeReportResponseError(requestVectors, ex);
				Exceptions.Add(ex);
				Queries.Add(new TelemetryQuery("Tuple Table", query, ex));
			}
		}

		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - LoadTupleData: End");

		// Uses the same file-name pattern as after the crosstab phase; a different count keeps the
		// two files apart, and with no tuple queries the name repeats.
		if (Queries.Any())
			_reportLogger?.LogItemDebug($"aoc_{_sheetName}_calc_query_{Queries.Count}.txt", Queries.Last().Log);

		var tupleTableData = new TelemetryTupleTable(TupleTable.GetAllTuples());
		var summary = new StringBuilder();
		summary.AppendLine($"SheetKey: {_sheetName}");
		summary.AppendLine($"Total Queries: {Queries.Count}");
		summary.AppendLine($"Total Cells Required: {tupleTableData?.TotalTuples ?? 0}");
		// Hit, Waste and Superfluous are nullable on TelemetryQuery, and a null counts as 0 in
		// these totals.
		summary.AppendLine($"Total Cells Distributed: {Queries.Sum(x => x.Hit ?? 0)}");
		summary.AppendLine($"Total Cells Requested: {Queries.Sum(x => x.Requested)}");
		summary.AppendLine($"Total Cells Wasted: {Queries.Sum(x => x.Waste ?? 0)}");
		summary.AppendLine($"Total Cells Superfluous: {Queries.Sum(x => x.Superfluous ?? 0)}");
		summary.AppendLine("");
		foreach (var query in Queries)
			summary.AppendLine($"Query - Requested:{query.Requested}, Responded:{query.Responded}, Hit:{query.Hit}, Waste:{query.Waste}, Superfluous:{query.Superfluous}");
		_reportLogger?.LogItemDebug($"aoc_{_sheetName}_calc_overview.txt", summary.ToString());
		_reportLogger?.LogItemDebug($"aoc_{_sheetName}_calc_table.txt", tupleTableData?.Log);
	}
	/// <summary>
	/// Starts from the sheet's own criteria and adds each workbook default, then each user default,
	/// only when no element already in the list has a matching dimension. A workbook default
	/// therefore wins over a user default for the same dimension. Overrides come last and replace
	/// every element with their DimensionKey. Example: sheet {Account}, workbook {Level, Time},
	/// user {Level, Version} and two Time overrides give Account, workbook Level, user Version,
	/// then both Time overrides.
	/// </summary>
	public List<Element> GetSheetFilters(List<Element> userDefaults, List<Element> workbookDefaults, List<Element> filterOverrides)
	{
		var sheetFilters = _metadataFilters.ToList();
		foreach (var defaultElement in workbookDefaults)
		{
			if (sheetFilters.FirstOrDefault(x => x.MatchesDimension(defaultElement)) is null)
				sheetFilters.Add(defaultElement);
		}
		foreach (var defaultElement in userDefaults)
		{
			if (sheetFilters.FirstOrDefault(x => x.MatchesDimension(defaultElement)) is null)
				sheetFilters.Add(defaultElement);
		}
		foreach (var group in filterOverrides.GroupBy(x => x.DimensionKey))
		{
			var filter = group.First();
			if (sheetFilters.Any(x => x.DimensionKey == filter.DimensionKey))
				sheetFilters.RemoveAll(x => x.DimensionKey == filter.DimensionKey);
			// The whole group is added, so several overrides on one dimension all stay in the
			// result.
			sheetFilters.AddRange(group);
		}

		return sheetFilters;
	}
	/// <summary>
	/// Tuple rows and columns are 1-based and Aspose cell indexes are 0-based, hence the -1
	/// throughout. Formula cells keep their formulas; other cells get the tuple's value. Zero
	/// suppression hides rows or columns, and labels are written last.
	/// </summary>
	public void DistributeData(AdaptiveReport xlReport, DateTime reportDate, StratumMapService stratumMapService)
	{
		var currentSheetName = _sheet.Name;

		// put the tuple data in the cells of the worksheet
		List<AITuple> tuples = TupleTable.GetAllTuples();
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: tuples count {tuples.Count}");
		var suppressionOverrides = _designSheet.GetSuppressionOverrides();
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: suppressionOverrides {string.Join(", ", suppressionOverrides)}");

		var roundToDivisor = xlReport.GetRoundToDivisor();

		var hasDataInSheet = false;
		var rowsThatHadData = new List<int>();
		var colsThatHadData = new List<int>();

		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Tuple Distro - Begin");
		foreach (AITuple tuple in tuples)
		{
			_cancellationToken.CheckCancel();
			var sheetCell = _sheet.Cells[tuple.Row - 1, tuple.Column - 1];

			// Example: a tuple at row 5, column 3 is suppressed when the overrides contain "R5",
			// "C3" or "R5C3".
			var isSuppressed = suppressionOverrides.Contains($"R{tuple.Row}") || suppressionOverrides.Contains($"C{tuple.Column}") || suppressionOverrides.Contains($"R{tuple.Row}C{tuple.Column}");

			// In diagnostics mode each tuple cell gets a note with its status, raw value, any
			// context settings and the element keys of each coordinate.
			if (_diagnosticsMode)
			{
				var comment = _sheet.Comments[_sheet.Comments.Add(tuple.Row - 1, tuple.Column - 1)];
				var sb = new StringBuilder();
				sb.AppendLine($"STATUS: {tuple.GetStatus()}");
				sb.AppendLine($"VALUE: {tuple.GetCellValue(decimal.Zero, 0, false, true)}");
				if (sheetCell.IsFormula)
					sb.AppendLine($"CELL HAS FORMULA");
				if (tuple.ContextElement != null)
					sb.AppendLine($"CONTEXT: duration={tuple.ContextElement.DurationTypeId} beginningBalance={tuple.ContextElement.IsBeginningBalance}");
				foreach (Coordinate coordinate in tuple.AllEntities.Values)
					sb.AppendLine($"{coordinate.Type} ({coordinate.EntityId}): {JsonConvert.SerializeObject(coordinate.GetElements().Select(x => x.Key))}");
				comment.Note = sb.ToString();
				comment.AutoSize = true;
				comment.CommentShape.AlignTopRightCorner(tuple.Row - 1, tuple.Column - 1);
			}
			// if we have a non-zero value, tag the row as containing data
			if (sheetCell.IsNumericValue && sheetCell.DoubleValue != 0)
			{
				if (!rowsThatHadData.Contains(tuple.Row))
					rowsThatHadData.Add(tuple.Row);
				if (!colsThatHadData.Contains(tuple.Column))
					colsThatHadData.Add(tuple.Column);
			}
			if (!sheetCell.IsFormula)
			{
				var value = tuple.GetCellValue(roundToDivisor, xlReport.RoundTo, xlReport.DisplayZeroForBlank, !isSuppressed);
				sheetCell.PutValue(value);
				// Only a nonzero decimal marks the sheet as having data; values of any other type
				// leave the flag unchanged.
				if (value is decimal && (decimal)value != decimal.Zero)
					hasDataInSheet = true;
			}
		}
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Tuple Distro - End");

		// only calculate if we're going to need to check values
		if (xlReport.ZeroSuppressRows || xlReport.ZeroSuppressCols)
		{
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Calculate formulas - Begin");
			_sheet.CalculateFormula(new CalculationOptions(), true);
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Calculate formulas - End");
		}

		_cancellationToken.CheckCancel();
		// hide rows that do not contain data
		if (xlReport.ZeroSuppressRows)
		{
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: ZeroSuppressRows - Begin");
			// Value rows whose cells were not tagged above are unhidden, so they stay visible
			// unless the zero-row pass below hides them.
			TupleTable.GetValueRows().Where(x => !rowsThatHadData.Contains(x)).ToList().ForEach(x =>
			{
				if (_sheet.Cells.Rows[x - 1].IsHidden)
					_sheet.Cells.UnhideRow(x - 1, -1);
			});

			List<int> rowsToHide = new List<int>();
			List<int> zeroRows = TupleTable.GetZeroRows();
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Zero Rows {string.Join(", ", zeroRows)}");
			// A zero row stays visible when any formula cell in it evaluates to a nonzero number.
			foreach (var zeroRow in zeroRows)
				if (RowHasFormulaData(zeroRow) == false)
					rowsToHide.Add(zeroRow);

			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Actual Zero Rows {string.Join(", ", rowsToHide)}");
			foreach (var zeroRow in rowsToHide)
				_sheet.Cells.HideRow(zeroRow - 1);

			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: ZeroSuppressRows - End");
		}

		_cancellationToken.CheckCancel();
		// hide columns that do not contain data
		if (xlReport.ZeroSuppressCols)
		{
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: ZeroSuppressCols - Begin");
			TupleTable.GetValueCols().Where(x => !colsThatHadData.Contains(x)).ToList().ForEach(x =>
			{
				if (_sheet.Cells.Columns[x - 1].IsHidden)
					_sheet.Cells.UnhideColumn(x - 1, -1);
			});

			List<int> colsToHide = new List<int>();
			List<int> zeroCols = TupleTable.GetZeroCols();
			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Zero Cols {string.Join(", ", zeroCols)}");
			foreach (var zeroCol in zeroCols)
				if (ColHasFormulaData(zeroCol) == false)
					colsToHide.Add(zeroCol);

			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Actual Zero Cols {string.Join(", ", colsToHide)}");
			foreach (var zeroCol in colsToHide)
				_sheet.Cells.HideColumn(zeroCol - 1);

			_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: ZeroSuppressCols - End");
		}

		_cancellationToken.CheckCancel();
		// Stored as the lower-case text "true" when no nonzero decimal was written to the sheet,
		// otherwise "false".
		_sheet.CustomProperties.Add("RW4AISUPPRESS", (!hasDataInSheet).ToString().ToLower());

		// Label axes come from the design sheet itself, because the cloned lists above hold only
		// MetaData entries.
		var labelRows = _designSheet.Rows.Where(x => x.Type == AxisElementTypeEnum.Label).ToList();
		var labelCols = _designSheet.Columns.Where(x => x.Type == AxisElementTypeEnum.Label).ToList();
		var labelCells = _designSheet.Cells.Where(x => x.Type == AxisElementTypeEnum.Label).ToList();

		var labelMetadataService = new CellMetadataService(new LabelEvaluationService(_metadata, reportDate, xlReport.RoundTo), _metadataRows, _metadataCols, _filters);

		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Labels - Begin");
		// Each label row gets a label at every metadata column, and each label column at every
		// metadata row; a label cell is written only at its own address.
		foreach (var row in labelRows)
		{
			_logger.LogDebug($" Row {row.Location.CellAddressRow} - Label {row.Label}");
			foreach (var col in _metadataCols)
				PlaceLabelInCell(reportDate, stratumMapService, labelMetadataService, row, col, row.Label);
		}

		_cancellationToken.CheckCancel();
		foreach (var col in labelCols)
		{
			_logger.LogDebug($" Col {col.Location.CellAddressCol} - Label {col.Label}");
			foreach (var row in _metadataRows)
				PlaceLabelInCell(reportDate, stratumMapService, labelMetadataService, row, col, col.Label);
		}

		_cancellationToken.CheckCancel();
		foreach (var cell in labelCells)
		{
			_logger.LogDebug($" Cell R{cell.Location.CellAddressRow} C{cell.Location.CellAddressCol} - Label {cell.Label}");
			// The cell is passed as both row and column, so its own row and column addresses are
			// used.
			PlaceLabelInCell(reportDate, stratumMapService, labelMetadataService, cell, cell, cell.Label);
		}

		_cancellationToken.CheckCancel();
		_logger.LogDebug($"Original {_sheetName} Current {currentSheetName}  - DistributeData: Labels - End");
	}

	/// <summary>
	/// Gets the label text from the row's row address and the column's column address; a cell
	/// holding a formula keeps it and is only logged.
	/// </summary>
	private void PlaceLabelInCell(DateTime reportDate, StratumMapService stratumMapService, CellMetadataService cellMetadataService, AxisElement row, AxisElement col, Label label)
	{
		var labelValue = cellMetadataService.GetCellLabel(reportDate, stratumMapService, row.Location.CellAddressRow, col.Location.CellAddressCol, label);
		var sheetCell = _sheet.Cells[row.Location.CellAddressRow - 1, col.Location.CellAddressCol - 1];
		if (!sheetCell.IsFormula)
		{
			_logger.LogDebug(" Cell " + sheetCell.Name + " - Label " + labelValue);
			sheetCell.PutValue(labelValue);
		}
		else
		{
			_logger.LogDebug(" Cell " + sheetCell.Name + " - Skipping label due to formula");
		}
	}

	/// <summary>
	/// Takes a 1-based row and scans from the first column to the last used one, returning true at
	/// the first numeric formula cell whose value is nonzero. It relies on the recalculation in
	/// DistributeData for current formula values.
	/// </summary>
	private bool RowHasFormulaData(int rowNumber)
	{
		for (int columnNumber = 0; columnNumber <= _sheet.Cells.LastCell.Column; columnNumber++)
		{
			var cell = _sheet.Cells[rowNumber - 1, columnNumber];
			if (cell.IsFormula && cell.Type == CellValueType.IsNumeric)
				if (cell.DoubleValue != 0)
					return true;
		}
		return false;
	}

	/// <summary>
	/// Column counterpart of RowHasFormulaData: takes a 1-based column and scans every row up to
	/// the last used one for a nonzero numeric formula value.
	/// </summary>
	private bool ColHasFormulaData(int colNumber)
	{
		for (int rowNumber = 0; rowNumber <= _sheet.Cells.LastCell.Row; rowNumber++)
		{
			var cell = _sheet.Cells[rowNumber, colNumber - 1];
			if (cell.IsFormula && cell.Type == CellValueType.IsNumeric)
				if (cell.DoubleValue != 0)
					return true;
		}
		return false;
	}

}
