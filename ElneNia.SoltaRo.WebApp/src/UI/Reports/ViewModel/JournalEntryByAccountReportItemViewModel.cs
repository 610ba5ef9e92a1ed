/*
 * Groups the lines of journal entries that share one header key into lists keyed by their line
 * selections. The constructor takes header selections and precision from the cube and first entry
 * and sets the default "N2" format, but adds no lines, so AddLinesFromEntry must be called for
 * every entry, including the first.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    public class JournalEntryByAccountReportItemViewModel
    {
        public Dictionary<string, string> HeaderElementSelections { get; set; }
        public Dictionary<string, List<JournalEntryByAccountReportItemLineViewModel>> LineItems { get; set; }
        public string NumericFormat { get; set; }
        public int JournalPrecision { get; set; }

        public JournalEntryByAccountReportItemViewModel(CubeViewModel cube, JournalEntryDto entry)
        {
            HeaderElementSelections = JournalEntryByAccountUtils.GetOrderedHeaderSelections(cube,entry);
            LineItems = new Dictionary<string, List<JournalEntryByAccountReportItemLineViewModel>>();

            // Set "default" num format
            NumericFormat = "N2";
            JournalPrecision = cube.Precision;
        }

        public void AddLinesFromEntry(CubeViewModel cubeViewModel, JournalEntryDto journalEntryDto)
        {
            foreach(var line in journalEntryDto.Lines)
            {
                // Lines whose selected line elements join to the same key, e.g. "Cash|US", land in
                // one list, kept in the order they are added.
                var reportForKey = JournalEntryByAccountUtils.GetReportKeyForEntryLine(cubeViewModel,line);
                if (!this.LineItems.ContainsKey(reportForKey))
                {
                    this.LineItems.Add(reportForKey, new List<JournalEntryByAccountReportItemLineViewModel>());
                }
                var itemLines = this.LineItems[reportForKey];
                itemLines.Add(new JournalEntryByAccountReportItemLineViewModel(cubeViewModel,journalEntryDto, line));
            }
        }
    }
}
