/*
 * Checks whether a string looks like a spreadsheet reference. That means an optional sheet prefix
 * ending in '!', followed by a cell such as A1 or $B$2, a range such as A1:C3, or a name starting
 * with a letter, underscore or backslash.
 */
using System.Text.RegularExpressions;

namespace ElneNia.Utils.Static.Spreadsheets
{
    public static class ExcelUtils
    {
		public static bool IsValidCellReference(string possibleCellReference)
        {
            if (string.IsNullOrWhiteSpace(possibleCellReference)) return false;

			return Regex.IsMatch(possibleCellReference, "^(?<Worksheet>'?[^/\\[]*]*'?!){0,1}(?:(?<CellAddress>(?<CellAddress1>[$]{0,1}[A-Za-z]+[$]{0,1}[0-9]+)\\:{0,1}(?<CellAddress2>[$]{0,1}[A-Za-z]+[$]{0,1}[0-9]+){0,1})|(?<NamedRange>[A-Za-z_\\\\][A-Za-z0-9._\\\\]*))$");
        }
    }
}
