/*
 * Wraps an Aspose.Cells workbook for a web data-collection view. The constructor wraps each
 * visible sheet that has data in an XlSheet and indexes every cell by name. It then runs a
 * calculation with DataCollectionCalcEngine to find input formulas and mark input cells. Saved
 * values, comments and comment history from DataFrame objects are applied to input cells matched
 * by form name and tuple, and edits are read back as TupleValue and TupleComment lists. Each
 * calculating method clears ErrorReport, recalculates the whole workbook with a new engine and
 * sets ErrorReport from any warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlBook : IDisposable
{
    public List<XlSheet> Sheets { get; }
    private Workbook _workbook;
    private readonly ISettingsRepositoryService _settingsService;
    /// <summary>
    /// Keyed by CellName across all sheets. If two wrapped cells report the same name, ToDictionary
    /// throws and construction fails.
    /// </summary>
    private readonly Dictionary<string, XlCell> _cellLookup;
    public bool IsDisposed { get; set; }

    /// <summary>
    /// Reflects flags that Recalculate clears first and then sets from failed validation formulas.
    /// </summary>
    public bool HasValidationErrors => _cellLookup.Any(x => x.Value.HasValidationErrors);

    public bool HasUnsavedChanges => _cellLookup.Values.Any(x => x.IsModified);

    public bool HasCalculationErrors => !string.IsNullOrEmpty(ErrorReport);

    /// <summary>
    /// Raised only at the end of a Recalculate that produced no warnings.
    /// </summary>
    public event Action OnRecalculate;

    /// <summary>
    /// Holds any errors returned from the last calculation
    /// </summary>
    public string ErrorReport { get; set; }

    /// <summary>
    /// Maps each form name to its field names and is rebuilt by LoadInputCells. When several input
    /// formulas share a form name, the last one found overwrites the earlier ones.
    /// </summary>
    public Dictionary<string, List<string>> FormFieldsMap { get; private set; }

    public XlBook(Workbook workbook, ISettingsRepositoryService settingsService = null)
    {
        _workbook = workbook;
        _settingsService = settingsService;

        // Hidden sheets are skipped, and so are sheets whose MaxDataRow is -1 because they hold no
        // data. Their cells never enter the lookup, so no later method can reach them.
        Sheets = _workbook.Worksheets.Where(x => x.IsVisible && x.Cells.MaxDataRow >= 0).Select(x => new XlSheet(this, x)).ToList();
        _cellLookup = Sheets.SelectMany(x => x.Rows).SelectMany(y => y.Cells).ToDictionary(x => x.CellName, x => x);

        // Must run after _cellLookup is built, because input cells are marked through it.
        LoadInputCells();
    }

    public void LoadValueModifications(DataFrame frame)
    {
        if (frame == null)
        {
            return;
        }
        
        // Several cells can share one form's tuple, so a lookup is used and every matching input
        // cell receives the saved value.
        var cellLookup = _cellLookup.Values.Where(x => x.IsInput).ToLookup(x => (x.FormName, x.Tuple), x => x);
        
        foreach (var dataPoint in frame.CellValues)
        {
            // A lookup returns an empty sequence for a missing key, so data points with no
            // matching input cell are silently ignored.
            var cellMatches = cellLookup[(dataPoint.FormName, dataPoint.Tuple)];
            cellMatches.ToList().ForEach(x => x.SetCellValue(dataPoint.ModifiedValue, false));
        }
    }

    public void LoadCommentModifications(DataFrame frame)
    {
        if (frame == null)
        {
            return;
        }
        
        var cellLookup = _cellLookup.Values.Where(x => x.IsInput).ToLookup(x => (x.FormName, x.Tuple), x => x);
        
        foreach (var cellComment in frame.CellComments)
        {
            var cellMatches = cellLookup[(cellComment.FormName, cellComment.Tuple)];
            // Overwrites the cell's comment, so if a frame holds several comments for the same
            // tuple, the last one wins.
            cellMatches.ToList().ForEach(x => x.Comment = cellComment.Comment);
        }
    }

    /// <summary>
    /// Appends rather than replaces: each comment is stamped with its own frame's owner type and
    /// update time. A cell therefore gathers one entry per matching comment, in list order.
    /// </summary>
    public void LoadCommentHistory(List<DataFrame> dataFrames)
    {
        var cellLookup = _cellLookup.Values.Where(x => x.IsInput).ToLookup(x => (x.FormName, x.Tuple), x => x);

        foreach (var dataFrame in dataFrames)
        {
            foreach (var cellComment in dataFrame.CellComments)
            {
                var cellMatches = cellLookup[(cellComment.FormName, cellComment.Tuple)];
                cellMatches.ToList().ForEach(x => x.AddCellComment(dataFrame.OwnerType, dataFrame.LastUpdated, cellComment.Comment));
            }
        }
    }

    /// <summary>
    /// Covers any modified cell, not just input cells, and reads ModifiedValue live from the cell.
    /// </summary>
    public List<TupleValue> GetCellModifications()
    {
        return _cellLookup.Values.Where(x => x.IsModified).Select(cell => new TupleValue
        {
            FormName = cell.FormName,
            CellName = cell.CellName,
            Tuple = cell.Tuple,
            OriginalValue = cell.OriginalValue,
            ModifiedValue = cell.GetCellValue()
        }).ToList();
    }

    public List<TupleComment> GetCellComments()
    {
        return _cellLookup.Values.Where(x => x.IsInput && x.HasComment).Select(cell => new TupleComment
        {
            FormName = cell.FormName,
            CellName = cell.CellName,
            Tuple = cell.Tuple,
            Comment = cell.Comment
        }).ToList();
    }

    /// <summary>
    /// Lists every input cell with its original value and leaves ModifiedValue unset.
    /// </summary>
    public List<TupleValue> GetInputCells()
    {
        return _cellLookup.Values.Where(x => x.IsInput).Select(cell => new TupleValue
        {
            FormName = cell.FormName,
            CellName = cell.CellName,
            Tuple = cell.Tuple,
            OriginalValue = cell.OriginalValue,
        }).ToList();
    }

    /// <summary>
    /// Runs a full calculation through GetInputFormulas, then matches the formula located at the
    /// range's top-left cell. Aspose indices are zero-based, so "B3" gives FirstRow 2 and
    /// FirstColumn 1. Returns null when no input formula sits there.
    /// </summary>
    public RWINPUTFormula GetInputFormula(string sheetName, string cellAddress)
    {
        var worksheet = _workbook.Worksheets[sheetName];
        var range = worksheet.Cells.CreateRange(cellAddress);
        return GetInputFormulas().FirstOrDefault(x => x.Location.RowNumber == range.FirstRow && x.Location.ColNumber == range.FirstColumn);
    }

    public List<RWINPUTFormula> GetInputFormulas()
    {
        // Cleared first so that a report from an earlier run does not survive a run without
        // warnings.
        ErrorReport = null;

        var engine = new DataCollectionCalcEngine(_settingsService);
        // IgnoreError lets evaluation continue past formula errors. The custom engine records the
        // formulas it evaluates, and engine.Formulas is read afterwards.
        _workbook.CalculateFormula(new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = engine,
            CalculationMonitor = new EvaluatorCalcMonitor(CancellationToken.None)
        });

        // Built only to derive HasWarnings and ErrorsReport from the engine; the duration and
        // collection arguments are empty.
        var calculateResult = new CalculateResult(engine, TimeSpan.Zero, []);
        if (calculateResult.HasWarnings)
        {
            ErrorReport = calculateResult.ErrorsReport;
            // Only this method also writes the report to the console.
            Console.WriteLine(ErrorReport);
        }

        return engine.Formulas.GetFormulas<RWINPUTFormula>().ToList().ToList();
    }

    /// <summary>
    /// Works like GetInputFormula but searches validation formulas.
    /// </summary>
    public RWDVALIDATEFormula GetValidationFormula(string sheetName, string cellAddress)
    {
        var worksheet = _workbook.Worksheets[sheetName];
        var range = worksheet.Cells.CreateRange(cellAddress);
        return GetValidationFormulas().FirstOrDefault(x => x.Location.RowNumber == range.FirstRow && x.Location.ColNumber == range.FirstColumn);
    }

    public List<RWDVALIDATEFormula> GetValidationFormulas()
    {
        ErrorReport = null;

        var engine = new DataCollectionCalcEngine(_settingsService);
        _workbook.CalculateFormula(new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = engine,
            CalculationMonitor = new EvaluatorCalcMonitor(CancellationToken.None)
        });

        var calculateResult = new CalculateResult(engine, TimeSpan.Zero, []);
        if (calculateResult.HasWarnings)
            ErrorReport = calculateResult.ErrorsReport;

        return engine.Formulas.GetFormulas<RWDVALIDATEFormula>().ToList();
    }

    public void CellEditModeUpdate(XlCell editCell)
    {
        // Every other input cell in edit mode is switched out of it, so at most editCell stays in
        // edit mode.
        var cellsInEdit = _cellLookup.Values.Where(x => x.IsInput && x.InEdit).Except(new List<XlCell>{editCell}).ToList();
        cellsInEdit.ForEach(x => x.SetEditMode(false));
    }

    private void LoadInputCells()
    {
        ErrorReport = null;

        var engine = new DataCollectionCalcEngine(_settingsService);
        _workbook.CalculateFormula(new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = engine,
            CalculationMonitor = new EvaluatorCalcMonitor(CancellationToken.None)
        });

        var calculateResult = new CalculateResult(engine, TimeSpan.Zero, []);
        if (calculateResult.HasWarnings)
        {
            ErrorReport = calculateResult.ErrorsReport;
        }

        // Input formulas are known only after calculation, which is why the constructor must
        // calculate once.
        var formulas = engine.Formulas.GetFormulas<RWINPUTFormula>();
        
        FormFieldsMap = new Dictionary<string, List<string>>();
        
        foreach (var inputFormula in formulas)
        {
            FormFieldsMap[inputFormula.FormName] = inputFormula.FieldNames.ToList();
            
            foreach (var inputCell in inputFormula.InputCells)
            {
                // Cell names missing from the lookup, such as cells on skipped sheets, are passed
                // over by the null-conditional call.
                _cellLookup.GetValueOrDefault(inputCell.CellName)?.SetInputCell(inputCell);
            }
        }
    }

    public void Recalculate()
    {
        ErrorReport = null;

        // Validation errors are cleared before calculating, so errors from a previous run do not
        // linger when validation now passes.
        _cellLookup.Values.ToList().ForEach(x => { x.ClearValidationErrors();});

        var engine = new DataCollectionCalcEngine(_settingsService);
        _workbook.CalculateFormula(new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = engine,
            CalculationMonitor = new EvaluatorCalcMonitor(CancellationToken.None)
        });

        var calculateResult = new CalculateResult(engine, TimeSpan.Zero, []);
        if (calculateResult.HasWarnings)
        {
            ErrorReport = calculateResult.ErrorsReport;
            // ErrorReport is set before the throw. Validation errors stay cleared and
            // OnRecalculate is not raised.
            throw new Exception("Calculation failed");
        }
        
        // Each failed validation formula marks the cell named by its CellName with its message.
        foreach (var formula in engine.Formulas.GetFormulas<RWDVALIDATEFormula>().Where(x => !x.ValidationPassed).ToList())
        {
            var xlCell = _cellLookup.GetValueOrDefault(formula.CellName);
            xlCell?.SetValidationError(formula.ValidationMessage);
        }
        OnRecalculate?.Invoke();
    }

    public void Dispose()
    {
        // Because of the null-conditional call and the null assignment, a second Dispose does
        // nothing further. Any later method that uses _workbook will fail.
        IsDisposed = true;
        _workbook?.Dispose();
        _workbook = null;
    }
}
