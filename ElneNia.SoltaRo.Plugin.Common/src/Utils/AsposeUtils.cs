using System.Collections;
using System.Data;
using Aspose.Cells;
using Aspose.Cells.Tables;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Utils;

/// <summary>
/// Workbook helpers shared by the formula classes, the report engine and the plugins: loading,
/// cell addresses, reading formula arguments and writing tables of data into a sheet.
/// </summary>
public static class AsposeUtils
{
    private const int MaxRows = 1048576;
    private const int MaxColumns = 16384;
    private const int MaxSheetNameLength = 31;

    public static Workbook LoadWorkbook(Stream stream) => LoadFromStream(stream);

    /// <summary>
    /// Loads a workbook from the start of the stream; the stream stays open.
    /// </summary>
    public static Workbook LoadFromStream(Stream stream, LoadFormat loadFormat = LoadFormat.Auto, bool calculateFormulas = false)
    {
        stream.Rewind();
        var workbook = loadFormat == LoadFormat.Auto ? new Workbook(stream) : new Workbook(stream, new LoadOptions(loadFormat));
        stream.Rewind();
        if (calculateFormulas)
            workbook.CalculateFormula();
        return workbook;
    }

    /// <summary>
    /// "Sheet1!B3" for row 2, column 1 (zero based).
    /// </summary>
    public static string GetLocationName(string sheetName, int row, int column)
    {
        return $"{sheetName}!{CellsHelper.CellIndexToName(row, column)}";
    }

    /// <summary>
    /// "Sheet1!A1:B2", or "Sheet1!A1" for one cell.
    /// </summary>
    public static string GetAddress(ReferredArea area)
    {
        var start = CellsHelper.CellIndexToName(area.StartRow, area.StartColumn);
        return area.IsArea
            ? $"{area.SheetName}!{start}:{CellsHelper.CellIndexToName(area.EndRow, area.EndColumn)}"
            : $"{area.SheetName}!{start}";
    }

    public static bool IsEntireColumn(ReferredArea area) => area.StartRow == 0 && area.EndRow == MaxRows - 1;

    public static bool IsEntireRow(ReferredArea area) => area.StartColumn == 0 && area.EndColumn == MaxColumns - 1;

    /// <summary>
    /// The value a formula argument stands for: a reference to one cell gives that cell's value, a
    /// reference to a block gives its values as a two-dimensional array, and a one-item array gives
    /// its item. Anything else is the value itself.
    /// </summary>
    public static object GetLiteralValue(this object value, Workbook workbook)
    {
        switch (value)
        {
            case ReferredArea area when !area.IsArea:
                return GetValue(area, 0, 0, workbook);
            case ReferredArea area:
                var values = new object[area.EndRow - area.StartRow + 1, area.EndColumn - area.StartColumn + 1];
                for (var r = 0; r < values.GetLength(0); r++)
                    for (var c = 0; c < values.GetLength(1); c++)
                        values[r, c] = GetValue(area, r, c, workbook);
                return values;
            case object[][] { Length: 1 } rows when rows[0]?.Length == 1:
                return GetLiteralValue(rows[0][0], workbook);
            case object[] { Length: 1 } items:
                return GetLiteralValue(items[0], workbook);
            default:
                return value;
        }
    }

    /// <summary>
    /// The value of the cell at the offsets from the area's top-left cell.
    /// </summary>
    public static object GetValue(ReferredArea area, int rowOffset, int columnOffset, Workbook workbook)
    {
        var sheet = workbook?.Worksheets[area.SheetName];
        return sheet != null
            ? sheet.Cells[area.StartRow + rowOffset, area.StartColumn + columnOffset].Value
            : area.GetValue(rowOffset, columnOffset);
    }

    /// <summary>
    /// The areas behind a formula argument; arrays of references are flattened.
    /// </summary>
    public static List<ReferredArea> GetReferredAreasRecursive(object parameter)
    {
        var areas = new List<ReferredArea>();
        switch (parameter)
        {
            case ReferredArea area:
                areas.Add(area);
                break;
            case IEnumerable items and not string:
                foreach (var item in items)
                    areas.AddRange(GetReferredAreasRecursive(item));
                break;
        }
        return areas;
    }

    /// <summary>
    /// The texts of all cells behind a formula argument, row by row; empty cells are left out. A
    /// plain value gives itself as the only text.
    /// </summary>
    public static List<string> GetCellRangeValue(object parameter, Workbook workbook)
    {
        var areas = GetReferredAreasRecursive(parameter);
        if (!areas.Any())
        {
            if (parameter is IEnumerable items and not string)
                return items.Cast<object>().SelectMany(x => GetCellRangeValue(x, workbook)).ToList();
            var text = parameter?.ToString();
            return string.IsNullOrEmpty(text) ? new List<string>() : new List<string> { text };
        }

        var result = new List<string>();
        foreach (var area in areas)
            for (var r = 0; r <= area.EndRow - area.StartRow; r++)
                for (var c = 0; c <= area.EndColumn - area.StartColumn; c++)
                {
                    var text = GetValue(area, r, c, workbook)?.ToString();
                    if (!string.IsNullOrEmpty(text))
                        result.Add(text);
                }
        return result;
    }

    /// <summary>
    /// Finds the target of a formula that writes data: a table (list object) of the workbook whose
    /// name is the argument's text, else the range the argument refers to, else a named range or
    /// an address on the sheet. Only one of the two outputs is set.
    /// </summary>
    public static void GetRangeOrListObject(Worksheet worksheet, string name, object parameter, out Aspose.Cells.Range range, out ListObject listObject)
    {
        range = null;
        listObject = null;
        if (!string.IsNullOrEmpty(name))
        {
            listObject = worksheet.Workbook.Worksheets.Cast<Worksheet>()
                .SelectMany(x => x.ListObjects)
                .FirstOrDefault(x => string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase));
            if (listObject != null)
                return;
        }

        if (parameter is ReferredArea area)
        {
            var sheet = worksheet.Workbook.Worksheets[area.SheetName] ?? worksheet;
            range = sheet.Cells.CreateRange(area.StartRow, area.StartColumn, area.EndRow - area.StartRow + 1, area.EndColumn - area.StartColumn + 1);
            return;
        }

        if (string.IsNullOrEmpty(name))
            return;
        range = worksheet.Workbook.Worksheets.GetRangeByName(name);
        if (range == null)
        {
            try
            {
                range = worksheet.Cells.CreateRange(name);
            }
            catch (Exception)
            {
                range = null;
            }
        }
    }

    /// <summary>
    /// Writes the table at the range's top-left cell (with the column names first when asked),
    /// after clearing the range when asked.
    /// </summary>
    public static void ImportDataTableIntoRange(Worksheet worksheet, Aspose.Cells.Range range, DataTable dataTable, bool isFieldNameShown, bool clearRange = false)
    {
        if (clearRange)
            range.ClearContents();
        worksheet.Cells.ImportDataTable(dataTable, isFieldNameShown, range.FirstRow, range.FirstColumn);
    }

    /// <summary>
    /// Replaces the table's data rows with the rows of the data table and resizes the table to fit;
    /// the header row stays.
    /// </summary>
    public static void ImportDataTableIntoListObject(ListObject listObject, DataTable dataTable)
    {
        var worksheet = listObject.DataRange.Worksheet;
        var firstDataRow = listObject.ShowHeaderRow ? listObject.StartRow + 1 : listObject.StartRow;
        listObject.DataRange.ClearContents();
        worksheet.Cells.ImportDataTable(dataTable, false, firstDataRow, listObject.StartColumn);
        var lastRow = firstDataRow + Math.Max(dataTable.Rows.Count, 1) - 1;
        var lastColumn = listObject.StartColumn + Math.Max(dataTable.Columns.Count, 1) - 1;
        listObject.Resize(listObject.StartRow, listObject.StartColumn, lastRow, lastColumn, listObject.ShowHeaderRow);
    }

    /// <summary>
    /// A sheet name Excel accepts: the characters []:*?/\ are dropped, the name is cut to 31
    /// characters, and " (2)", " (3)" ... is added while another sheet of the workbook has it.
    /// </summary>
    public static string MakeValidSheetName(Workbook workbook, Worksheet worksheet, string name)
    {
        var clean = new string((name ?? string.Empty).Where(x => !"[]:*?/\\".Contains(x)).ToArray()).Trim('\'').Trim();
        if (clean.Length == 0)
            clean = "Sheet";
        if (clean.Length > MaxSheetNameLength)
            clean = clean.Substring(0, MaxSheetNameLength);

        bool Taken(string candidate) => workbook.Worksheets.Cast<Worksheet>()
            .Any(x => x != worksheet && string.Equals(x.Name, candidate, StringComparison.OrdinalIgnoreCase));

        var result = clean;
        for (var i = 2; Taken(result); i++)
        {
            var suffix = $" ({i})";
            result = clean.Substring(0, Math.Min(clean.Length, MaxSheetNameLength - suffix.Length)) + suffix;
        }
        return result;
    }

    /// <summary>
    /// The bare function name of a custom function call: a workbook or add-in path in front of it
    /// ("'C:\addins\book.xll'!DBRW", "[1]!DBRW") is removed.
    /// </summary>
    public static string CleanUpElneNiaCustomFunctionName(string functionName)
    {
        if (string.IsNullOrEmpty(functionName))
            return functionName ?? string.Empty;
        var index = functionName.LastIndexOf('!');
        return index >= 0 ? functionName.Substring(index + 1) : functionName;
    }

    public static double ConvertBytesToMegabytes(long bytes) => bytes / 1024d / 1024d;
}
