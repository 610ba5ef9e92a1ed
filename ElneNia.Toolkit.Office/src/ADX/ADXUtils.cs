/*
 * Helpers for an Add-in Express XLL module: they build the calling range's address as text, split
 * a "[Book]Sheet" string, read a function argument as text and set a command bar button's Enabled
 * state. GetCallerAddress gets the caller reference and its book-and-sheet prefix through
 * CallWorksheetFunction, turns the zero-based bounds into Excel numbers, and for A1 style hands
 * each column to GetExcelInteropColumnName. That method reads the host major version on its first
 * call and caches it in a static field for later calls.
 */
using System;

using ElneNia.Toolkit.Office.Excel.Utils;

using AddinExpress.MSO;
using Microsoft.Office.Core;

namespace ElneNia.Toolkit.Office.ADX
{
    public static class ADXUtils
    {
        /// <summary>
        /// Zero means the host version has not been read yet; once set it is kept for the life of
        /// the process.
        /// </summary>
        private static int majorVersion;

        public static int GetExcelInteropMajorVersion(ref ADXXLLModule module)
        {
            string excelVersion = (module.HostApplication as Microsoft.Office.Interop.Excel.Application).Version;
            // The first two characters are parsed, so "12.0" gives 12; "9." is handled separately
            // because it has a single digit before the dot.
            return excelVersion.StartsWith("9.") ? 9 : Convert.ToInt32(excelVersion.Substring(0, 2));
        }

        public static string GetCallerAddress(AddinExpress.MSO.ADXXLLModule module, bool A1Style)
        {
            // Caller returns the reference of the cells that called the worksheet function.
            var Caller = module.CallWorksheetFunction(ADXExcelWorksheetFunction.Caller, new object[0]) as ADXExcelRef;

            // SheetNm of that reference gives the book and sheet text that goes before the "!".
            var addressOnly = module.CallWorksheetFunction(ADXExcelWorksheetFunction.SheetNm, new object[] { Caller })
                                  .ToString();

            // ADXExcelRef bounds are zero-based; adding 1 gives Excel's 1-based row and column
            // numbers.
            var rowFirst    = Caller.RowFirst + 1;
            var rowLast     = Caller.RowLast + 1;
            var columnFirst = Caller.ColumnFirst + 1;
            var columnLast  = Caller.ColumnLast + 1;

            // A single cell is written without a ":" second part.
            var callerIsOneCell = (rowFirst == rowLast) && (columnFirst == columnLast);

            var appended = "";

            // Example: rows 0 to 1 and columns 0 to 1 give "!A1:B2" here, or "!R1C1:R2C2" in the
            // R1C1 branch.
            if (A1Style)
            {
                appended = "!" +
                           GetExcelInteropColumnName(module, columnFirst) + rowFirst;

                if (!callerIsOneCell)
                    appended = appended + ":" +
                               GetExcelInteropColumnName(module, columnLast) + rowLast;
            }
            else
            {
                // R1C1 style
                appended = "!R" + rowFirst + "C" + columnFirst;
                if (!callerIsOneCell)
                    appended = appended + ":R" + rowLast + "C" + columnLast;
            }

            return addressOnly + appended;
        }

        /// <summary>
        /// Converts an excel column number to a name used when addressing cells.
        /// </summary>
        /// <param name="module">Add-In Express object that provides excel operation services</param>
        /// <param name="columnNumber">the column number we want our name for</param>
        /// <returns>The excel string value that represents the column name</returns>
        private static string GetExcelInteropColumnName(AddinExpress.MSO.ADXXLLModule module, int columnNumber)
        {
            // The version is read only on the first call and reused afterwards.
            if (majorVersion == 0)
                majorVersion = GetExcelInteropMajorVersion(ref module);

            // Versions before 12 allow 256 columns; versions up to 14 allow 16384.
            if (majorVersion < 12 && columnNumber > 256)
                throw new Exception("A call to GetExcelInteropColumnName() failed. Wrong column number.");

            if (majorVersion <= 14 && columnNumber > 16384)
                throw new Exception("A call to GetExcelInteropColumnName() failed. Wrong column number.");

            var dividend   = columnNumber;
            var columnName = string.Empty;
            // Bijective base-26 conversion. Example for 28: modifier 1 gives 'B', dividend becomes
            // 1; modifier 0 gives 'A'; result "AB".
            while (dividend > 0)
            {
                var modifier = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modifier) + columnName;
                dividend   = (dividend - modifier) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// returns an excel string containing the calling book and sheet options
        /// </summary>
        /// <param name="module">Add-In Express object that provides excel operation services</param>
        /// <returns>An excel string with book and sheet</returns>
        public static string GetCalllerBookAndSheet(AddinExpress.MSO.ADXXLLModule module)
        {
            var Caller = module.CallWorksheetFunction(ADXExcelWorksheetFunction.Caller, new object[0]) as ADXExcelRef;

            return module.CallWorksheetFunction(ADXExcelWorksheetFunction.SheetNm, new object[] { Caller })
                                     .ToString();
        }

        /// <summary>
        /// Returns the text between the first "[" and the first "]", so "[Book1.xlsx]Sheet1" gives
        /// "Book1.xlsx".
        /// </summary>
        public static string GetCallerBook(AddinExpress.MSO.ADXXLLModule module, string BookAndSheet)
        {
            return BookAndSheet.Substring(BookAndSheet.IndexOf("[") + 1,
                                          BookAndSheet.IndexOf("]") - BookAndSheet.IndexOf("[") - 1);
        }

        public static string GetCallerSheet(AddinExpress.MSO.ADXXLLModule module, string BookAndSheet)
        {
            // Returns everything after the first "]", so "[Book1.xlsx]Sheet1" gives "Sheet1".
            return BookAndSheet.Substring(BookAndSheet.IndexOf("]") + 1);
        }

        public static string GetFxnArgAsString(object arg)
        {
            // From an array argument only the top-left element is used; a non-string value is
            // returned as its text.
            if (arg is object[,] realRef)
            {
                return realRef[0, 0]?.ToString();
            }
            else if (arg == null)
            {
                // A null argument gives an empty string, whereas a null array element or a null
                // reference value gives null.
                return "";
            }
            else
            {
                var xllRef = arg as ADXExcelRef;

                if (xllRef != null)
                {
                    // A cell reference is read for its current value rather than converted to text
                    // as a reference.
                    return xllRef.GetValue()?.ToString();
                }
                else
                {
                    return arg.ToString();
                }
            }
        }

        public static void SetEnablePropertyOfCommandBarButton(ADXCommandBarButton adxCommandBarButton, bool enable)
        {
            // If the control object is not a CommandBarButton, the method returns without changing
            // anything.
            CommandBarButton commandBarButton = adxCommandBarButton.ControlObj as CommandBarButton;
            try
            {
                if (commandBarButton != null)
                {
                    commandBarButton.Enabled = enable;
                }
            }
            finally
            {
                if (commandBarButton != null)
                {
                    commandBarButton = null;
                }
            }
        }
    }
}
