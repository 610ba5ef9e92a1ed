using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ElneNia.Toolkit.Office.Excel.Utils
{
    /// <summary>
    /// Utilities for using ranges within Microsoft Excel spreadsheets.
    /// </summary>
    public abstract class RangeUtilities
    {
        /// <summary>
        /// Converts the range string specification into a values list.
        /// The range may also refer to an external sheet, such as Sheet1!A1:A10.
        /// </summary>
        /// <param name="sheetToCheck">sheet to use as starting context</param>
        /// <param name="range">the range (e.g., A1:A10, R1C1 notation) or single
        /// reference (e.g., A1, R1C1 notation) to retrieve values from</param>
        /// <returns></returns>
        public static List<string> get_cell_value(ref Worksheet sheetToCheck, string range)
        {
            // A sheet prefix such as 'My Sheet'!A1 is split off at the last '!' and unquoted
            // ('Ann''s'!A1 is sheet Ann's) before the sheet lookup.
            var args      = range.LastIndexOf('!') > 0 ? new[] { range.Substring(0, range.LastIndexOf('!')), range.Substring(range.LastIndexOf('!') + 1) } : new[] { range };
            var sourceSht = sheetToCheck;

            if (args.Count() > 1)
                try
                {
                    // If that sheet is not found, the whole original string, prefix included, is
                    // used as the range on the starting sheet.
                    sourceSht =
                        (Worksheet) ((Workbook) sheetToCheck.Parent).Worksheets[args[0].Trim('\'').Replace("''", "'")];
                    range = args[1];
                }
                catch
                {
                    // just use the argument range on this sheet
                }

            // Only the first two parts of a colon-split range are used.
            var rngArgs = range.Split(':');
            var dataValues = new List<string>();

            if (rngArgs.Count() > 1)
            {
                var firstRng = rngArgs[0];
                var secondRng = rngArgs[1];

                // We're retrieving a multi-cell range (e.g., A1:T1) of data
                try
                {
                    var interopRange = sourceSht.Range[firstRng, secondRng];
                    // A multi-cell Value2 is a 2-D array, flattened in row-major order; empty
                    // cells become "".
                    var vals = interopRange.Value2 as object[,];
                    if (Marshal.IsComObject(interopRange)) Marshal.ReleaseComObject(interopRange);
                    // If Value2 is not a 2-D array, such as a single cell, vals is null, the cast
                    // throws, and the result is empty.
                    var rngselectorValues = vals.Cast<object>().ToList();

                    foreach (var dataval in rngselectorValues)
                        if (dataval == null)
                        {
                            dataValues.Add("");
                        }
                        else
                        {
                            dataValues.Add(Convert.ToString(dataval));
                        }
                }
                catch
                {
                    // just consume any the exception if column has no data
                }

                // The result is empty when the range is invalid or unreadable.
                return dataValues;
            }
            else // Just one value in the range
            {
                Range interopRange = null;

                try
                {
                    try
                    {
                        // A single cell yields exactly one entry, "" when it is empty.
                        interopRange = sourceSht.Range[range];

                        // it can't be null or it has no value
                        if (interopRange.Value == null)
                        {
                            dataValues.Add("");
                        }
                        else
                        {
                            // Value, unlike Value2, returns dates as DateTime, so ToString uses
                            // the current culture.
                            dataValues.Add(interopRange.Value.ToString());
                        }
                    }
                    catch
                    {
                        // the range was null or invalid
                    }
                }
                finally
                {
                    if (interopRange != null) if (Marshal.IsComObject(interopRange)) Marshal.ReleaseComObject(interopRange);
                }

                return dataValues;
            }
        }

        /// <summary>
        /// Use Reflection dynamically to discover an Excel application's instance
        /// member with given method or property name and invoke it with the given
        /// argument array. Excel's instance members are late bound and don't appear
        /// in a normal Interop virtual method/property dispatch view until compile time.
        /// </summary>
        /// <typeparam name="TRet">The method's or property's return data</typeparam>
        /// <param name="Obj">The Excel application object that owns the method or property</param>
        /// <param name="objType">The Excel application type that defines the method</param>
        /// <param name="MethodName">The instance method or property name</param>
        /// <param name="CallerParams">Any arguments the layer Caller passed to its override</param>
        /// <returns>data that the Excel instance member's method or property call returned</returns>
        public static TRet Invoke<TRet>(object Obj, Type objType, string MethodName, params object[] CallerParams)
            where TRet : class
        {
            // Resolves the member by name on the interop type, pads omitted optional arguments
            // with Missing.Value, and invokes the member late-bound on the runtime object.
            BindingFlags bindFlags;
            int nParamCount = 0;

            // An unknown name leaves mi empty, so mi[0] throws IndexOutOfRangeException.
            var mi = objType.GetMember(MethodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);

            switch (mi[0].MemberType)
            {
                case MemberTypes.Method:

                    // GetMethod throws AmbiguousMatchException when the name has overloads.
                    var callProc = objType.GetMethod(MethodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    nParamCount = callProc.GetParameters().Length;
                    bindFlags = BindingFlags.InvokeMethod;
                    break;

                case MemberTypes.Property:

                    var propertyInfo = objType.GetProperty(MethodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    nParamCount = propertyInfo.GetIndexParameters().Length;
                    bindFlags = BindingFlags.GetProperty;
                    break;

                default:
                    // Events, fields and other member kinds are not invoked; null is returned.
                    return null;
            }

            // Excel instance members may accept omissible optional arguments.
            // Since method parameter and property index parameter counts are known
            // we can construct a padded argument array with Missing.Value
            // members for any unspecified (i.e., omitted) arguments.

            var Params = new object[nParamCount];

            for (var i = 0; i < nParamCount; i++)
                Params[i] = Missing.Value;

            // More caller arguments than declared parameters makes CopyTo throw.
            if (CallerParams != null) CallerParams.CopyTo(Params, 0);

            // Use Reflection to bind dynamically to an instance member:
            // The result is null when the return value is not a TRet.
            return Obj.GetType().InvokeMember(
                              MethodName, bindFlags | BindingFlags.Instance | BindingFlags.Public, null, Obj, Params) as TRet;
        }

        public static TRet ApplicationInvoke<TRet>(object Obj, string MethodName)
            where TRet : class
        {
            return Invoke<TRet>(Obj, typeof(Application), MethodName);
        }

        public static TRet ApplicationInvoke<TRet>(object Obj, string MethodName, params object[] Params)
            where TRet : class
        {
            return Invoke<TRet>(Obj, typeof(Application), MethodName, Params);
        }

        public static TRet RangeInvoke<TRet>(object Obj, string MethodName)
            where TRet : class
        {
            return Invoke<TRet>(Obj, typeof(Range), MethodName);
        }

        public static TRet RangeInvoke<TRet>(object Obj, string MethodName, params object[] Params)
            where TRet : class
        {
            return Invoke<TRet>(Obj, typeof(Range), MethodName, Params);
        }
    }
}
