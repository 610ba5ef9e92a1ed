/*
 * Holds one journal entry line's amounts, note and line dimension selections for a report, with
 * each amount also exposed as a display string. IsTotalLine marks the summary row whose amounts
 * JournalEntryReportViewModel recomputes from the other lines.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.Utils;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    public class JournalEntryReportLineViewModel
    {
        public bool IsTotalLine { get; set; }

        public bool CrAsNegative { get; set; }
        /// <summary>
        /// The pre-adj amount
        /// </summary>
        public double PreAdjustedAmount { get; set; }

        public string FormattedPreAdjustedAmount
        {
            get => GetFormattedValue(PreAdjustedAmount);
        }

        /// <summary>
        /// Debit amount
        /// </summary>
        public double DrAmount { get; set; }

        public string FormattedDrAmount
        {
            get => GetFormattedValue(DrAmount);
        }

        public double CrAmount { get; set; }

        public string FormattedCrAmount
        {
            get => GetFormattedValue(CrAmount);
        }
        public double PostAdjustedAmount { get; set; }

        public string FormattedPostAdjustedAmount
        {
            get => GetFormattedValue(PostAdjustedAmount);
        }

        public string Note { get; set; }
        /// <summary>
        /// Null, empty and whitespace-only notes all count as no note.
        /// </summary>
        public bool HasNote { get => !String.IsNullOrWhiteSpace(Note); }
        /// <summary>
        /// Provides the default number format string for the adjustments on this line
        /// </summary>
        public string NumericFormat { get; set; } = "N2";

        public Dictionary<string, string> LineDimensionSelections { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// The amount is first rendered with the invariant culture, then NumericFormat is applied
        /// with the current culture, e.g. 1234.5 with "N2" gives "1,234.50" under an English
        /// culture. If NumericFormat is not a valid numeric format, the exception is swallowed and
        /// the invariant text, here "1234.5", is returned instead.
        /// </summary>
        private string GetFormattedValue(double value)
        {
            string formatted = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                formatted = value.ToString(this.NumericFormat);
            }
            catch {

                // If format chokes somewhere, just toss it out. Not great but oh well.
            }
            return formatted;
        }
    }
}
