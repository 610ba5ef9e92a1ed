/*
 * Wraps one spreadsheet cell for a web view. Its address and starting value are captured at
 * construction, while the value, merge span and CSS are read live from the underlying cell. Writes
 * go through SetCellValue or UndoChanges, which ask the owning book to recalculate, and IsModified
 * compares the current value with the captured text. Once the book is disposed, the merge span,
 * display value and modification flag fall back to 1, an empty string and false.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlCell
{
    private readonly Cell _cell;

    private readonly object _originalRawValue;

    private bool _highlightCell;


    public XlBook Book { get; }

    public string Tuple { get; private set; }

    public string FormName { get; private set; }

    /// <summary>
    /// An unmerged cell, or any cell after the book is disposed, spans one column. A merged cell
    /// reports the width of its whole merged range, e.g. 3 for a merge over B2:D3.
    /// </summary>
    public int MergedCols => Book.IsDisposed || !_cell.IsMerged ? 1 : _cell.GetMergedRange().ColumnCount;

    public int MergedRows => Book.IsDisposed || !_cell.IsMerged ? 1 : _cell.GetMergedRange().RowCount;

    public bool IsInput { get; set; }

    public string ContainerStyle => CalculateContainerStyle();

    public string TextStyle => CalculateTextStyle();

    public string SheetName { get; }

    public int RowNumber { get; }

    public int ColNumber { get; }

    public string CellName { get; }

    public string DisplayValue => Book.IsDisposed ? "" : _cell.DisplayStringValue;

    public string OriginalValue { get; }

    /// <summary>
    /// Only input cells can count as modified. The test compares text forms, so a value that is
    /// changed and then set back to the same text reads as unmodified.
    /// </summary>
    public bool IsModified => IsInput && !Book.IsDisposed && OriginalValue != _cell.Value?.ToString();

    public bool HasValidationErrors => ValidationErrors.Count > 0;

    public bool InEdit { get; private set; }

    public bool HighlightCell
    {
        get => _highlightCell;
        set => _highlightCell = value;
    }

    public string Comment { get; set; }

    public bool HasComment => !string.IsNullOrEmpty(Comment);

    public List<string> ValidationErrors { get; } = new();

    public List<CellComment> CellComments { get; private set; } = new();


    public XlCell(XlBook xlBook, Cell cell)
    {
        Book = xlBook;
        _cell = cell;
        SheetName = cell.Worksheet.Name;
        RowNumber = cell.Row;
        ColNumber = cell.Column;
        // Gives the quoted, sheet-qualified address: sheet "Data" with row index 2 and column
        // index 1 becomes 'Data'!B3. XlSheet uses this as its lookup key.
        CellName = "'" + SheetName + "'!" + CellsHelper.CellIndexToName(cell.Row, cell.Column);
        // The raw value keeps its type, so UndoChanges restores a number as a number rather than
        // as its text.
        _originalRawValue = _cell.Value;
        OriginalValue = _originalRawValue?.ToString();
    }

    public string GetCellValue()
    {
        return _cell.Value?.ToString();
    }

    public void SetCellValue(string value, bool fireUpdate = true)
    {
        // Text that parses as a double, using the current culture, is stored as a number: "12.5"
        // becomes 12.5 while "n/a" stays a string. Passing fireUpdate as false skips
        // recalculation, so several values can be written before a single recalculation.
        _cell.Value = double.TryParse(value, out var valueD) ? valueD : value;
        if (fireUpdate)
        {
            Book.Recalculate();
        }
    }

    public void SetEditMode(bool inEdit)
    {
        InEdit = inEdit;
        // The book is told only when a cell enters edit mode; leaving it just clears the flag.
        if (inEdit)
        {
            Book.CellEditModeUpdate(this);
        }
    }

    public void UndoChanges()
    {
        // Reset cell value back to its state when instantiated
        _cell.Value = _originalRawValue;
        Book.Recalculate();
    }

    /// <summary>
    /// Rebuilt on every read from the display style. The fill colour becomes background-color,
    /// followed by a border declaration for each side whose line style is mapped.
    /// </summary>
    private string CalculateContainerStyle()
    {
        var style = _cell.GetDisplayStyle(true);

        var sb = new StringBuilder();

        sb.Append($"background-color:{style.ForegroundColor.ToHexColor()};");

        sb.Append($"{GetBorder("top", style.Borders[BorderType.TopBorder])}");
        sb.Append($"{GetBorder("right", style.Borders[BorderType.RightBorder])}");
        sb.Append($"{GetBorder("bottom", style.Borders[BorderType.BottomBorder])}");
        sb.Append($"{GetBorder("left", style.Borders[BorderType.LeftBorder])}");

        return sb.ToString();
    }

    /// <summary>
    /// Emits bold or inherited weight, then font name, size in points and colour. It adds nowrap
    /// unless the text wraps, then horizontal alignment, vertical alignment and indent padding.
    /// </summary>
    private string CalculateTextStyle()
    {
        var style = _cell.GetDisplayStyle(true);

        var sb = new StringBuilder();

        sb.Append($"font-weight:{(style.Font.IsBold ? "bold" : "inherit")};");
        sb.Append($"font-family:{style.Font.Name};");
        sb.Append($"font-size:{style.Font.Size}pt;");
        sb.Append($"color:{style.Font.Color.ToHexColor()};");

        if (!style.IsTextWrapped)
        {
            sb.Append("white-space:nowrap;");
        }

        sb.Append(GetHorizontalAlignment(_cell, style.HorizontalAlignment));
        sb.Append(GetVerticalAlignment(style.VerticalAlignment));
        sb.Append(GetIndentLevel(style.IndentLevel));

        return sb.ToString();
    }

    private string GetIndentLevel(int indentLevel)
    {
        // Each indent level is 10px, so level 2 yields padding-left:20px; level zero emits
        // nothing.
        if (indentLevel == 0)
        {
            return string.Empty;
        }

        return $"padding-left:{indentLevel * 10}px;";
    }

    /// <summary>
    /// General alignment follows the content: right for numeric values, left otherwise. Unmapped
    /// alignments emit no rule.
    /// </summary>
    private string GetHorizontalAlignment(Cell cell, TextAlignmentType alignment) =>
        alignment switch
        {
            TextAlignmentType.General when cell.IsNumericValue => "text-align:right;",
            TextAlignmentType.General => "text-align:left;",
            TextAlignmentType.Left => "text-align:left;",
            TextAlignmentType.Center => "text-align:center;",
            TextAlignmentType.Right => "text-align:right;",
            TextAlignmentType.Justify => "text-align:justify;",
            TextAlignmentType.Fill => "text-align:left;",
            TextAlignmentType.CenterAcross => "text-align:center;",
            TextAlignmentType.Distributed => "text-align:center;",
            _ => string.Empty
        };

    private string GetVerticalAlignment(TextAlignmentType alignment) =>
        alignment switch
        {
            TextAlignmentType.Top => "vertical-align:top;",
            TextAlignmentType.Center => "vertical-align:middle;",
            TextAlignmentType.Bottom => "vertical-align:bottom;",
            TextAlignmentType.General => "vertical-align:top;",
            TextAlignmentType.Distributed => "vertical-align:middle;",
            _ => string.Empty,
        };


    /// <summary>
    /// Dotted, thin, medium and thick map directly. The thin and medium dash families collapse to
    /// thin or medium dashed, and None or any other style emits no declaration.
    /// </summary>
    private string GetBorder(string location, Border border)
    {
        if (border.LineStyle == CellBorderType.None)
        {
            return string.Empty;
        }

        if (border.LineStyle == CellBorderType.Dotted)
        {
            return $"border-{location}: thin dotted {border.Color.ToHexColor()};";
        }

        if (border.LineStyle == CellBorderType.Thin)
        {
            return $"border-{location}: thin solid {border.Color.ToHexColor()};";
        }

        if (border.LineStyle == CellBorderType.Medium)
        {
            return $"border-{location}: medium solid {border.Color.ToHexColor()};";
        }

        if (border.LineStyle == CellBorderType.Thick)
        {
            return $"border-{location}: thick solid {border.Color.ToHexColor()};";
        }


        if (border.LineStyle == CellBorderType.DashDotDot ||
            border.LineStyle == CellBorderType.DashDot ||
            border.LineStyle == CellBorderType.SlantedDashDot ||
            border.LineStyle == CellBorderType.Dashed)
        {
            return $"border-{location}: thin dashed {border.Color.ToHexColor()};";
        }

        if (border.LineStyle == CellBorderType.MediumDashed ||
            border.LineStyle == CellBorderType.MediumDashDot ||
            border.LineStyle == CellBorderType.MediumDashDotDot)
        {
            return $"border-{location}: medium dashed {border.Color.ToHexColor()};";
        }

        return string.Empty;
    }

    public void ClearValidationErrors()
    {
        ValidationErrors.Clear();
    }

    public void SetValidationError(string message)
    {
        ValidationErrors.Add(message);
    }

    /// <summary>
    /// Setting IsInput here is what lets IsModified report changes.
    /// </summary>
    public void SetInputCell(InputCellInfo inputCellInfo)
    {
        IsInput = true;
        Tuple = inputCellInfo.Tuple;
        FormName = inputCellInfo.FormName;
    }

    public void AddCellComment(OwnerTypeEnum ownerType, DateTime lastUpdated, string comment)
    {
        CellComments.Add(new CellComment(ownerType, lastUpdated, comment));
    }
}
