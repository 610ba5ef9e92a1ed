/*
 * Log record for one input cell. It locates the cell by file, sheet, row and column, and holds its
 * value, status, error text and two string dictionaries.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService
{
    public interface IInputTupleLog
    {
        string File { get; set; }
        string Sheet { get; set; }
        int Row { get; set; }
        int Column { get; set; }
        string TrackingId { get; set; }
        string Status { get; set; }
        string ErrorMessage { get; set; }
        object Value { get; set; }
        Dictionary<string, string> InfoParts { get; set; }
        Dictionary<string, string> TupleParts { get; set; }
    }
}
