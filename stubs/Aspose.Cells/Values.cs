// Stand-in for Aspose.Cells: conversions between cell values as the callers see them (null, double, string,
// bool, DateTime, error text) and ClosedXML's cell values.
using System.Globalization;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    internal static class Values
    {
        internal static readonly string[] Errors = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA", "#SPILL!", "#CALC!" };
        internal static bool IsError(object v) => v is string s && Array.IndexOf(Errors, s) >= 0;

        internal static object FromXL(XLCellValue v) => v.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Boolean => v.GetBoolean(),
            XLDataType.Number => v.GetNumber(),
            XLDataType.Text => v.GetText(),
            XLDataType.Error => ErrorText(v.GetError()),
            XLDataType.DateTime => v.GetDateTime(),
            XLDataType.TimeSpan => v.GetTimeSpan().TotalDays,
            _ => null
        };

        internal static string ErrorText(XLError e) => e switch
        {
            XLError.NullValue => "#NULL!",
            XLError.DivisionByZero => "#DIV/0!",
            XLError.IncompatibleValue => "#VALUE!",
            XLError.CellReference => "#REF!",
            XLError.NameNotRecognized => "#NAME?",
            XLError.NumberInvalid => "#NUM!",
            _ => "#N/A"
        };

        internal static XLCellValue ToXL(object value)
        {
            switch (value)
            {
                case null: return Blank.Value;
                case string s:
                    // IsError also accepts "#GETTING_DATA", "#SPILL!" and "#CALC!", but the parser
                    // maps none of them, so those strings are stored as plain text.
                    if (IsError(s) && XLErrorParser.TryParseError(s, out var err)) return err;
                    return s;
                case bool b: return b;
                case DateTime dt: return dt;
                case TimeSpan ts: return ts;
                case DBNull: return Blank.Value;
                case IConvertible c when value is not char:
                    try { return Convert.ToDouble(c, CultureInfo.InvariantCulture); } catch { return value.ToString(); }
                default: return value.ToString();
            }
        }

        internal static CellValueType TypeOf(object v) => v switch
        {
            null => CellValueType.IsNull,
            bool => CellValueType.IsBool,
            DateTime => CellValueType.IsDateTime,
            string s when IsError(s) => CellValueType.IsError,
            string s when s.Length == 0 => CellValueType.IsString,
            string => CellValueType.IsString,
            double or int or long or decimal or float => CellValueType.IsNumeric,
            _ => CellValueType.IsUnknown
        };

        internal static double ToDouble(object v) => v switch
        {
            null => 0,
            double d => d,
            bool b => b ? 1 : 0,
            DateTime dt => dt.ToOADate(),
            string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0,
            IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture),
            _ => 0
        };

        /// <summary>Excel's built-in number formats that a file names by id alone, as a number shows through them.</summary>
        private static readonly Dictionary<int, string> BuiltInFormats = new() { [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%",
            [11] = "0.00E+00", [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm" };

        /// <summary>The text a cell shows: numbers through their number format where .NET can apply it.</summary>
        internal static string Text(object v, string format, int numberFormatId = 0)
        {
            if (v is double && string.IsNullOrEmpty(format)) format = BuiltInFormats.GetValueOrDefault(numberFormatId);
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "TRUE" : "FALSE";
                case DateTime dt: return string.IsNullOrEmpty(format) || format == "General" ? dt.ToString(CultureInfo.InvariantCulture) : Format(dt.ToOADate(), format, dt);
                case double d: return string.IsNullOrEmpty(format) || format == "General" ? d.ToString("G15", CultureInfo.InvariantCulture) : Format(d, format, null);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        private static string Format(double d, string format, DateTime? dt)
        {
            try
            {
                // Only the first section of the format is used, with a minus sign added in front
                // for negative numbers when more sections exist. Bracketed parts such as colors or
                // conditions are dropped, so zero and text sections never apply as they do in
                // Excel.
                var section = format.Split(';')[0].Replace("\\", "").Replace("\"", "").Replace("_(", "").Replace("_)", "").Replace("*", "");
                section = System.Text.RegularExpressions.Regex.Replace(section, @"\[[^\]]*\]", "");
                if (dt.HasValue || System.Text.RegularExpressions.Regex.IsMatch(section, "[ymdhs]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && !section.Contains('0'))
                    return (dt ?? DateTime.FromOADate(d)).ToString(section.Replace("m", "M").Replace("hh:MM", "HH:mm").Replace("h:MM", "H:mm").Replace(":MM", ":mm"), CultureInfo.InvariantCulture);
                if (format.Split(';').Length > 1 && d < 0) return "-" + Math.Abs(d).ToString(section, CultureInfo.InvariantCulture);
                return d.ToString(section, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return d.ToString(CultureInfo.InvariantCulture); }
        }
    }

    internal static class XLErrorParser
    {
        internal static bool TryParseError(string s, out XLError e)
        {
            e = s switch
            {
                "#NULL!" => XLError.NullValue,
                "#DIV/0!" => XLError.DivisionByZero,
                "#VALUE!" => XLError.IncompatibleValue,
                "#REF!" => XLError.CellReference,
                "#NAME?" => XLError.NameNotRecognized,
                "#NUM!" => XLError.NumberInvalid,
                "#N/A" => XLError.NoValueAvailable,
                _ => (XLError)(-1)
            };
            return (int)e >= 0;
        }
    }
}
