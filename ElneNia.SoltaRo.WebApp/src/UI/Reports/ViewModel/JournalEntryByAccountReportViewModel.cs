/*
 * Builds a two-level grouping of journal entries: entries are keyed by their joined session and
 * header element selections, and each entry's lines are then grouped by their joined line
 * selections. AddEntryToReport can be called repeatedly to fill the grouping.
 * GetAccountActivitySummaries then flattens it into activity DTOs, one per header key, each
 * holding line groups whose lines are ordered by last update.
 */
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    public class JournalEntryByAccountReportViewModel
    {
        public Dictionary<string, JournalEntryByAccountReportItemViewModel> ReportItems { get; set; }

        public JournalEntryByAccountReportViewModel()
        {
            this.ReportItems = new Dictionary<string, JournalEntryByAccountReportItemViewModel>();
        }

        public void AddEntryToReport(CubeViewModel cube, JournalEntryDto entry)
        {
            // Entries whose session and header selections give the same key share one item; that
            // item is created from the first such entry, so its header selections and precision
            // come from that entry.
            var reportKeyForEntry = JournalEntryByAccountUtils.GetReportKeyForEntry(cube, entry);
            if (!this.ReportItems.ContainsKey(reportKeyForEntry))
            {
                this.ReportItems.Add(reportKeyForEntry, new JournalEntryByAccountReportItemViewModel(cube, entry));
            }
            var itemForKey = this.ReportItems[reportKeyForEntry];
            // Lines are added for every entry, including the one that just created the item.
            itemForKey.AddLinesFromEntry(cube,entry);
        }

        /// <summary>
        /// Utility for transforming the report into the official activity summary <see cref="JournalAccountActivityDto"/>
        /// List
        /// </summary>
        /// <returns></returns>
        public List<JournalAccountActivityDto> GetAccountActivitySummaries()
        {
            var activitySummaries = new List<JournalAccountActivityDto>(this.ReportItems.Count);
            // For each entry
            foreach (var reportItem in this.ReportItems)
            {
                var accountActivity = new JournalAccountActivityDto
                {
                    HeaderElementSelections = reportItem.Value.HeaderElementSelections,
                    JournalPrecision = reportItem.Value.JournalPrecision,
                    NumericFormat = reportItem.Value.NumericFormat,
                    LineItemGroups = new List<JournalAccountActivityLineGroupDto>(reportItem.Value.LineItems.Count)
                };

                // For each broken out sub total group
                foreach (var lineItemGroup in reportItem.Value.LineItems)
                {
                    // OrderBy is stable, so lines from the same entry, which share the entry's
                    // LastUpdated, keep the order in which they were added.
                    var lineItems = lineItemGroup.Value.OrderBy(line => line.LastUpdated).ToList();
                    var firstLine = lineItems.FirstOrDefault();
                    var lastLine = lineItems.LastOrDefault();
                    // A group with no lines gives null here and is skipped, so it produces no line
                    // group.
                    if(firstLine != null && lastLine != null)
                    {
                        // The group's dimension selections are taken from its earliest line.
                        var lineGroup = new JournalAccountActivityLineGroupDto
                        {
                            LineDimensionSelections = firstLine.LineDimensionSelections
                        };

                        foreach (var lineItem in lineItems)
                        {
                            lineGroup.Lines.Add(new JournalAccountActivityLineDto
                            {
                                EntryNumber = lineItem.EntryDescriptor.EntryNumber,
                                PreAdjustedAmount = lineItem.PreAdjustedAmount,
                                DrAmount = lineItem.DrAmount,
                                CrAmount = lineItem.CrAmount,
                                PostAdjustedAmount = lineItem.PostAdjustedAmount,
                                NetAdjustment = lineItem.NetAdjustment,
                                NumericFormat = lineItem.NumericFormat,
                                LastUpdated = lineItem.LastUpdated
                            });
                        }
                        accountActivity.LineItemGroups.Add(lineGroup);
                    }
                }
                // Header items whose groups were all skipped are left out, so the returned list
                // can be shorter than ReportItems.
                if(accountActivity.LineItemGroups.Count > 0)
                {
                    activitySummaries.Add(accountActivity);
                }
            }
            return activitySummaries;
        }
    }
}
