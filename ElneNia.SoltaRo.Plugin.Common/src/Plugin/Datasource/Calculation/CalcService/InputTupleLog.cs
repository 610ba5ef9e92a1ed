namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;

using ElneNia.Utils.Static;
using System.Data;

/// <summary>
/// An input tuple log class.
/// </summary>
public class InputTupleLog : IInputTupleLog
{
    /// <summary>
    /// Gets a fixed string log from a list of input tuple log classes.
    /// </summary>
    /// <param name="tuples">The list of tuples.</param>
    public static string GetInputLog(List<IInputTupleLog> tuples)
    {
        // The table is disposed once rendered as fixed-width text.
        using var dataTable = GetDataTable(tuples);
        return dataTable.ToFixedStringTable();
    }
    
    /// <summary>
    /// Gets an Excel object log from a list of input tuple log classes.
    /// </summary>
    /// <param name="tuples">The list of tuples.</param>
    public static Aspose.Cells.Workbook GetInputLogExcel(List<IInputTupleLog> tuples)
    {
        using var dataTable = GetDataTable(tuples);

        var workbook = new Aspose.Cells.Workbook();
        var worksheet = workbook.Worksheets.First();
        
        // Imported at the top-left corner with the column names as a header row, so data starts on
        // the second row.
        worksheet.Cells.ImportData(dataTable, 0, 0, new Aspose.Cells.ImportTableOptions() { IsFieldNameShown = true });
        return workbook;
    }

    /// <summary>
    /// Gets a datatable from a list of input tuple log classes.
    /// </summary>
    /// <param name="tuples">The list of tuples.</param>
    /// <remarks>
    /// Uses fixed table headings and also produces headings for different
    /// info and tuple colunn parts.
    /// </remarks>
    public static DataTable GetDataTable(List<IInputTupleLog> tuples)
    {
        // Sorting by sheet, then row, then column gives a stable reading order whatever order the
        // tuples were collected in.
        var orderByTuples =
            tuples.OrderBy(x => x.Sheet).ThenBy(x => x.Row).ThenBy(x => x.Column).ToList();

        // Column names are the union of keys over all tuples, in first-seen order after sorting; a
        // key equal to a fixed RW_ heading or present in both info and tuple parts makes
        // Columns.Add throw.
        var infoParts = orderByTuples.SelectMany(x => x.InfoParts.Keys).Distinct().ToList();
        var tupleParts = orderByTuples.SelectMany(x => x.TupleParts.Keys).Distinct().ToList();
        
        // Create table headers.
        var dataTable = new DataTable();
        // Fixed headings come first and RW_Details always last, so the dynamic columns sit between
        // them.
        dataTable.Columns.Add("RW_File");
        dataTable.Columns.Add("RW_Sheet");
        dataTable.Columns.Add("RW_Row");
        dataTable.Columns.Add("RW_Column");
        dataTable.Columns.Add("RW_TrackingId");
        dataTable.Columns.Add("RW_Status");
        dataTable.Columns.Add("RW_Value");

        foreach (var part in infoParts)
            dataTable.Columns.Add(part);
        foreach (var part in tupleParts)
            dataTable.Columns.Add(part);
        
        dataTable.Columns.Add("RW_Details");
        
        // Create a new row for each log entry.
        foreach (var tup in orderByTuples)
        {
            var row = dataTable.NewRow();
            row["RW_File"] = tup.File;
            row["RW_Sheet"] = tup.Sheet;
            row["RW_Row"] = tup.Row;
            row["RW_Column"] = tup.Column;
            row["RW_TrackingId"] = tup.TrackingId;
            row["RW_Status"] = tup.Status;
            row["RW_Details"] = tup.ErrorMessage;
            row["RW_Value"] = tup.Value;
            
            foreach (var part in infoParts)
                row[part] = tup.InfoParts.GetValueOrDefault(part, "");
            foreach (var part in tupleParts)
                row[part] = tup.TupleParts.GetValueOrDefault(part, "");
            
            dataTable.Rows.Add(row);
        }
        return dataTable;
    }

    /// <summary>
    /// The input file name.
    /// </summary>
    public string File { get; set; }
    
    /// <summary>
    /// The input data sheet.
    /// </summary>
    public string Sheet { get; set; }

    /// <summary>
    /// The input row number.
    /// </summary>
    public int Row { get; set; }
    
    /// <summary>
    /// The input column number.
    /// </summary>
    public int Column { get; set; }
    
    /// <summary>
    /// The tracking ID.
    /// </summary>
    public string TrackingId { get; set; }
    
    /// <summary>
    /// The input tuple status. e.g. OK, Data Inconsistent, Error
    /// </summary>
    public string Status { get; set; }
    
    /// <summary>
    /// A final error display message if there was a fatal error setting the data point.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// The parsed value set in the input.
    /// </summary>
    public object Value { get; set; }

    /// <summary>
    /// A dictionary of named info.
    /// </summary>
    public Dictionary<string, string> InfoParts { get; set; } = new();

    /// <summary>
    /// A dictionary of named input tuple parts.
    /// </summary>
    public Dictionary<string, string> TupleParts { get; set; } = new();
}
