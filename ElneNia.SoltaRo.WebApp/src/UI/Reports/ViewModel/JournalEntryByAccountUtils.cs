using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    /// <summary>
    /// a utility class for abstracting out key utilities of the
    /// 'Journal Entry By Account' report
    /// </summary>
    internal static class JournalEntryByAccountUtils
    {
        /// <summary>
        /// Transforms the header level selections of a journal entry into a dictionary of dimension name to dimension element selection, and enforces
        /// the position rank for each element in the selection list based on the dimension's rank in the provided cube
        /// </summary>
        /// <param name="cube">The cube which the entry belongs to. This is used to provide a initial sorting to the dimension selections based on dimension rank</param>
        /// <param name="entry">The journal entry which contains the header dimension selections</param>
        /// <returns>A dictionary of header dimension names to their selected elements, where the dictionary is organized based on the cube's dimension rank ordering</returns>
        public static Dictionary<string, string> GetOrderedHeaderSelections(CubeViewModel cube, JournalEntryDto entry)
        {
            // Session dimensions are added before header dimensions, each in cube order.
            // Dictionary enumeration then follows insertion order as long as nothing is removed.
            // Add throws if the same dimension name appears in both lists.
            var headers = new Dictionary<string, string>();
            foreach (var sessionDimension in cube.SessionDimensions)
            {
                // Dimensions the entry did not select are left out, not added as empty values.
                if (entry.HeaderSelections.TryGetValue(sessionDimension.Name, out var element))
                {
                    headers.Add(sessionDimension.Name, element);
                }
            }
            foreach (var headerDimension in cube.HeaderDimensions)
            {
                if (entry.HeaderSelections.TryGetValue(headerDimension.Name, out var element))
                {
                    headers.Add(headerDimension.Name, element);
                }
            }

            return headers;
        }

        /// <summary>
        /// Transforms the line level selections of a journal entry into a dictionary of dimension name to dimension element selection, and enforces
        /// the position rank for each element in the selection list based on the dimension's rank in the provided cube
        /// </summary>
        /// <param name="cube">The cube which the entry belongs to. This is used to provide a initial sorting to the dimension selections based on dimension rank</param>
        /// <param name="entryLine">The journal entry line which contains the line dimension selections</param>
        /// <returns>A dictionary of line dimension names to their selected elements, where the dictionary is organized based on the cube's dimension rank ordering</returns>
        public static Dictionary<string, string> GetOrderedLineSelections(CubeViewModel cube, JournalEntryLineDto entryLine)
        {
            // Only names listed in cube.LineDimensions are kept. Any other selections on the line
            // are dropped.
            var lineItems = new Dictionary<string, string>();
            foreach (var lineDimension in cube.LineDimensions)
            {
                if (entryLine.LineSelections.TryGetValue(lineDimension.Name, out var element))
                {
                    lineItems.Add(lineDimension.Name, element);
                }
            }

            return lineItems;
        }

        /// <summary>
        /// Joins the selected elements with '|' in the same order as GetOrderedHeaderSelections,
        /// e.g. "FY24|Actual|US01". Keys use element values only, so an element that itself
        /// contains '|' could produce the same key as a different set of selections.
        /// </summary>
        public static string GetReportKeyForEntry(CubeViewModel cube, JournalEntryDto entry)
        {
            var splits = new List<string>();
            foreach (var sessionDimension in cube.SessionDimensions)
            {
                if (entry.HeaderSelections.TryGetValue(sessionDimension.Name, out var element))
                {
                    splits.Add(element);
                }
            }
            foreach (var headerDimension in cube.HeaderDimensions)
            {
                if (entry.HeaderSelections.TryGetValue(headerDimension.Name, out var element))
                {
                    splits.Add(element);
                }
            }

            return String.Join('|', splits);
        }

        /// <summary>
        /// Same '|' join as the header key, but over line dimensions. It returns an empty string
        /// when nothing matches.
        /// </summary>
        public static string GetReportKeyForEntryLine(CubeViewModel cube, JournalEntryLineDto entryLine)
        {
            var splits = new List<string>();
            foreach (var lineDimension in cube.LineDimensions)
            {
                if (entryLine.LineSelections.TryGetValue(lineDimension.Name, out var element))
                {
                    splits.Add(element);
                }
            }

            return String.Join('|', splits);
        }
    }

}
