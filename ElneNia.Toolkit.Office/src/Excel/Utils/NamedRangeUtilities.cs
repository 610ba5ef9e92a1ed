using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ElneNia.Toolkit.Office.Excel.Utils
{
    /// <summary>
    /// Utilities for exploiting named ranges in a workbook or worksheet.
    /// </summary>
    public static class NamedRangeUtilities
    {
        public const char DefaultNamedRangeDelimiter = '.';

        /// <summary>
        /// Reports true only when the lookup succeeds; any exception, including an unknown name,
        /// yields false.
        /// </summary>
        public static bool DoesNameExist(ref Worksheet sheetToScan, string nameToFind)
        {
            try
            {
                var testName = sheetToScan.Names.Item(nameToFind, Type.Missing, Type.Missing);
                // The found Name is released at once because only its existence matters here.
                if (Marshal.IsComObject(testName)) Marshal.ReleaseComObject(testName);

                return true;
            }
            catch (IndexOutOfRangeException)
            {
                // ignore
                return false;
            }
            catch (Exception)
            {
                // ignore
                return false;
            }
        }

        /// <summary>
        /// Same rule as the worksheet overload, but the lookup uses the workbook's Names
        /// collection.
        /// </summary>
        public static bool DoesNameExist(ref Workbook bookToScan, string nameToFind)
        {
            try
            {
                var testName = bookToScan.Names.Item(nameToFind, Type.Missing, Type.Missing);
                if (Marshal.IsComObject(testName)) Marshal.ReleaseComObject(testName);

                return true;
            }
            catch (IndexOutOfRangeException)
            {
                // ignore
                return false;
            }
            catch (Exception)
            {
                // ignore
                return false;
            }
        }

        /// <summary>
        /// Returns a list of all the names associated with the worksheet
        /// at the current workbook.
        /// </summary>
        /// <param name="sheetToScan"></param>
        /// <returns></returns>
        public static IList<Name> FindAllNames(ref Worksheet sheetToScan)
        {
            // The caller owns the returned Name COM objects and must release them.
            var nameList = new List<Name>(sheetToScan.Names.Count);

            foreach (Name name in sheetToScan.Names) nameList.Add(name);

            return nameList;
        }

        /// <summary>
        /// Returns a list of all the names associated with the current workbook.
        /// </summary>
        /// <param name="bookToScan"></param>
        /// <returns></returns>
        public static IList<Name> FindAllNames(ref Workbook bookToScan)
        {
            var nameList = new List<Name>(bookToScan.Names.Count);

            foreach (Name name in bookToScan.Names) nameList.Add(name);

            return nameList;
        }

        /// <summary>
        /// Removes all names starting with the given value for a worksheet.
        /// </summary>
        /// <param name="sheetToScan"></param>
        /// <param name="containsPattern"></param>
        public static void RemoveNamesMatchingPattern(ref Worksheet sheetToScan, string containsPattern)
        {
            // The Names collection is 1-based, so the loop runs from Count down to 1.
            var names = sheetToScan.Names;

            // Removing items will result in all items after the removed index
            // to move index - so we need to iterate backwards to ensure we
            // iterate all items.
            for (var i = names.Count; i > 0; i--)
            {
                var name = names.Item(i);

                // "Contains" is a substring match anywhere in the clean name, not only a prefix.
                if (GetCleanName(name).Contains(containsPattern)) name.Delete();

                // Each Name is released whether or not it was deleted.
                if (Marshal.IsComObject(name)) Marshal.ReleaseComObject(name);
            }
        }

        /// <summary>
        /// Creates the name, or repoints an existing one found by clean name, to an address or to
        /// an empty string.
        /// </summary>
        public static void PutNamedRange(ref Worksheet sheetToScan, string namedRangeName, string namedRangeAddress,
                                         bool namedRangeVisible)
        {
            Name nameToCheck = null;

            // A null or empty address becomes the formula ="" so the name still gets created.
            if (string.IsNullOrEmpty(namedRangeAddress))
            {
                //add empty string to the named range
                namedRangeAddress = "=\"\"";
            }
            else
            {
                try
                {
                    // The address gets a leading '=' only when it resolves to at least one value;
                    // otherwise it is passed on unchanged, and lookup errors are swallowed.
                    var valueOfRange = RangeUtilities.get_cell_value(ref sheetToScan, namedRangeAddress);

                    if (valueOfRange.Count > 0)
                    {
                        namedRangeAddress = "=" + namedRangeAddress;
                    }
                }
                catch
                {
                }
            }

            var names = sheetToScan.Names;

            // The first name whose clean name matches exactly, case-sensitive, is reused instead
            // of adding a duplicate.
            foreach (Name name in names)
                if (GetCleanName(name).Equals(namedRangeName))
                {
                    nameToCheck = name;
                    break;
                }

            if (nameToCheck == null)
                try
                {
                    // Failures from Add are swallowed, so an invalid name or address leaves
                    // nothing created and raises no error.
                    nameToCheck = sheetToScan.Names.Add(namedRangeName, namedRangeAddress, namedRangeVisible);
                }
                catch
                {
                }
            else
                nameToCheck.RefersTo = namedRangeAddress;

            if (nameToCheck != null) if (Marshal.IsComObject(nameToCheck)) Marshal.ReleaseComObject(nameToCheck);
        }
        /// <summary>
        /// Stores stringValue as a quoted string constant, for example "abc" becomes ="abc".
        /// </summary>
        public static void PutNamedRangeAsString(ref Worksheet sheetToScan, string namedRangeName, string stringValue,
                                         bool namedRangeVisible)
        {
            Name nameToCheck = null;

            if (string.IsNullOrEmpty(stringValue))
            {
                //add empty string to the named range
                stringValue = "=\"\"";
            }
            else
            {
                // Embedded double quotes are doubled, as a text constant in a formula needs.
                stringValue = "=\"" + stringValue.Replace("\"", "\"\"") + "\"";
            }

            var names = sheetToScan.Names;

            foreach (Name name in names)
                if (GetCleanName(name).Equals(namedRangeName))
                {
                    nameToCheck = name;
                    break;
                }

            if (nameToCheck == null)
                try
                {
                    nameToCheck = sheetToScan.Names.Add(namedRangeName, stringValue, namedRangeVisible);
                }
                catch
                {
                }
            else
                nameToCheck.RefersTo = stringValue;

            if (nameToCheck != null) if (Marshal.IsComObject(nameToCheck)) Marshal.ReleaseComObject(nameToCheck);
        }
        /// <summary>
        /// Returns the 'clean' name for the item. If the name starts with '[Sheet]'
        /// then it is omitted from the name, returning just the name of the range
        /// itself.
        /// </summary>
        /// <param name="nameToCheck"></param>
        /// <returns></returns>
        public static string GetCleanName(Name nameToCheck)
        {
            // Text after the last '!' is the name without its sheet prefix (a sheet name may hold a
            // '!', a name may not). Without a '!', the name is returned as it is.
            return nameToCheck.Name.Contains("!")
                       ? nameToCheck.Name.Substring(nameToCheck.Name.LastIndexOf("!", StringComparison.Ordinal) + 1)
                       : nameToCheck.Name;
        }

        /// <summary>
        /// Returns the address that the name refers to in the workbook, without
        /// any Worksheet qualifiers.
        /// </summary>
        /// <param name="nameToCheck"></param>
        /// <returns></returns>
        public static string GetRefersToAddressFromName(Name nameToCheck)
        {
            // Quoted constants start with =" in R1C1 form, and this form is never localized, which
            // makes the test reliable.
            object refersToStyle = nameToCheck.RefersToR1C1; // Get reference in R1C1 style, which is never localized.
            if (refersToStyle.ToString().StartsWith("=\""))
            {
                // It's a static string, evaluate it and return it.
                return nameToCheck.Application._Evaluate(refersToStyle).ToString();
            }
            else
            {
                // Get reference in the Excel default style (A1 or R1C1, depending on options).
                object refersToStyleActual = nameToCheck.RefersTo;
                // Drops the leading '=' of the formula, so "=Sheet1!$A$1" gives "Sheet1!$A$1".
                return refersToStyleActual.ToString().Substring(1);
            }
        }

        /// <summary>
        /// Both branches evaluate the R1C1 formula; a multi-cell reference evaluates to an array
        /// whose ToString is not a cell value.
        /// </summary>
        public static string GetSingleStringValueFromName(Name nameToCheck)
        {
            object refersToStyle = nameToCheck.RefersToR1C1; // Get reference in R1C1 style, which is never localized.
            if (refersToStyle.ToString().StartsWith("=\""))
            {
                // It's a static string, evaluate it and return it.
                return nameToCheck.Application._Evaluate(refersToStyle).ToString();
            }
            else
            {
                // Evaluate the reference and return its value.
                object value = nameToCheck.Application._Evaluate(refersToStyle);
                return value.ToString();
            }
        }

        /// <summary>
        /// Returns -1 when the text is not an integer, so a stored -1 cannot be told apart from a
        /// failure.
        /// </summary>
        public static int GetSingleIntValueFromName(Name nameToCheck)
        {
            var value = GetSingleStringValueFromName(nameToCheck);
            int parsedValue;

            if (Int32.TryParse(value, out parsedValue))
                return parsedValue;

            return -1;
        }

        /// <summary>
        /// Accepts only the round-trip "o" format; anything else returns DateTime.MinValue.
        /// </summary>
        public static DateTime GetSingleDateValueFromName(Name nameToCheck)
        {
            var value = GetSingleStringValueFromName(nameToCheck);
            DateTime parsedValue;

            if (DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                return parsedValue;

            return new DateTime();
        }

        /// <summary>
        /// Transforms user-friendly names into a valid NamedRangeKey candidate.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <returns></returns>
        public static string GetNamedRangeKeyFromFriendlyName(string friendlyName)
        {
            // first, only take the letters and digits out
            var chars    = friendlyName.ToCharArray();
            // Letters, digits, '_' and the '.' delimiter are kept, then the delimiter is removed
            // too, so "a.b c" gives "ab".
            chars        = Array.FindAll(chars, c => char.IsLetterOrDigit(c) || c == DefaultNamedRangeDelimiter || c == '_');
            var goodName = new string(chars);

            return goodName.Replace(DefaultNamedRangeDelimiter.ToString(CultureInfo.InvariantCulture), "");
        }

        /// <summary>
        /// Tests if an entered name can be used for a named range definition.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <returns></returns>
        public static bool IsFriendlyNameValid(string friendlyName)
        {
            // the friendly name must wind up with a shorter key name than the
            // Excel maximum for a named range.
            if (friendlyName.Length >= 75) return false;

            // The only rule is a length below 75 characters; the content of the name is not
            // checked.
            return true;
        }
    }
}
