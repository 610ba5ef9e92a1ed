using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    /// <summary>
    /// One row of the by-account report, built from a single line of a journal entry and carrying
    /// that entry's descriptor and last-updated time.
    /// </summary>
    public class JournalEntryByAccountReportItemLineViewModel
    {
        public JournalEntryDescriptorItemViewModel EntryDescriptor;
        public string NumericFormat { get; set; }

        public JournalEntryByAccountReportItemLineViewModel(CubeViewModel cube, JournalEntryDto entry, JournalEntryLineDto line)
        {
            // Set "default" num format
            NumericFormat = "N2";

            EntryDescriptor = new JournalEntryDescriptorItemViewModel(cube.Name, entry.Descriptor);

            LastUpdated = entry.Descriptor.LastUpdated;
            // Keys are added in the cube's line-dimension order, so display follows cube rank
            // rather than the order in the line's own selections.
            LineDimensionSelections = JournalEntryByAccountUtils.GetOrderedLineSelections(cube,line);

            // Derived as post minus pre, e.g. pre 100.00 and post 75.50 give -24.50; it is not
            // read from the line.
            NetAdjustment = line.PostAdjAmount - line.PreAdjAmount;

            PreAdjustedAmount = line.PreAdjAmount;
            
            DrAmount = line.DebitAmount;
            
            CrAmount = line.CreditAmount;
            
            PostAdjustedAmount = line.PostAdjAmount;
        }

        public DateTime LastUpdated { get; set; }
        public Dictionary<string, string> LineDimensionSelections { get; set; }

        /// <summary>
        /// Decimal backing value for the net adjustment on this account
        /// </summary>
        public double NetAdjustment
        {
            get; set;
        }

        /// <summary>
        /// Net adjustment value formatted for display
        /// </summary>
        public string FormattedNetAdjustment
        {
            get => GetFormattedValue(NetAdjustment);
        }

        /// <summary>
        /// Decimal backing value for the pre-adjusted amount on this account
        /// </summary>
        public double PreAdjustedAmount { get; set; }

        /// <summary>
        /// Pre-adjusted account value formatted for display
        /// </summary>
        public string FormattedPreAdjustedAmount
        {
            get => GetFormattedValue(PreAdjustedAmount);
        }

        /// <summary>
        /// Decimal backing value for the account debit amount
        /// </summary>
        public double DrAmount { get; set; }

        /// <summary>
        ///Debit amount on this account formatted for display
        /// </summary>
        public string FormattedDrAmount
        {
            get => GetFormattedValue(DrAmount);
        }

        /// <summary>
        /// Decimal backing value for the account credit amount
        /// </summary>
        public double CrAmount { get; set; }

        /// <summary>
        ///Credit amount on this account formatted for display
        /// </summary>
        public string FormattedCrAmount
        {
            get => GetFormattedValue(CrAmount);
        }

        /// <summary>
        /// Decimal backing value for the account total amount
        /// </summary>
        public double PostAdjustedAmount { get; set; }

        /// <summary>
        /// Total amount on this account formatted for display
        /// </summary>
        public string FormattedPostAdjustedAmount
        {
            get => GetFormattedValue(PostAdjustedAmount);
        }

        /// <summary>
        /// Tries the configured NumericFormat under the current culture, e.g. 1234.5 with "N2"
        /// gives "1,234.50" in an English culture. If formatting throws, the invariant-culture text
        /// computed first is returned instead.
        /// </summary>
        private string GetFormattedValue(double value)
        {
            // This assignment is the fallback and must come before the try, so a failing format
            // still yields a readable number.
            string formatted = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                formatted = value.ToString(this.NumericFormat);
            }
            catch
            {
                // If format chokes somewhere, just toss it out. Not great but oh well.
            }
            return formatted;
        }
    }
}
