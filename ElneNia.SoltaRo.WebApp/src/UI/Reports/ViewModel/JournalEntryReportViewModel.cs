/*
 * Builds a report view of one journal entry from the entry and its cube: descriptor fields, status
 * text and icon, header selections, and one line view model per entry line followed by a total
 * row. UpdateTotals sums the non-total lines' debits and credits into that total row and into
 * TotalDrAmount and TotalCrAmount, from which the balance check is derived. After lines are added,
 * removed or edited, UpdateTotals must be called again for the totals to follow.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.Utils;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    public class JournalEntryReportViewModel
    {
        public int JournalPrecision { get; set; }
        public string NumericFormat { get; set; } = "N2";

        [MaxLength(255, ErrorMessage = "Journal entry numbers cannot exceed 255 characters.")]
        public string EntryNumber { get; set; }

        public string Status { get; set; }
        public string StatusIcon { get; set; }

        [MaxLength(1000)]
        public string Description { get; set; }
        public string SelectedGroup { get; set; }
        public Dictionary<string, string> HeaderDimensionSelections { get; set; }
        public List<string> LineDimensionNames { get; set; }
        public string LastAuthor { get; set; }
        public DateTime LastUpdated { get; set; }
        public double TotalDrAmount { get; set; }
        public double TotalCrAmount { get; set; }
        public string IntercoBatchId { get; set; }

        public ObservableCollection<JournalEntryReportLineViewModel> Lines { get; set; } = new ObservableCollection<JournalEntryReportLineViewModel>();

        /// <summary>
        /// TotalDrAmount and TotalCrAmount are copied from the total row whenever UpdateTotals
        /// runs.
        /// </summary>
        public double DebitMinusCredits => TotalDrAmount - TotalCrAmount;
        /// <summary>
        /// The journal counts as balanced only when the difference is exactly zero, e.g. totals of
        /// 150 and 150.
        /// </summary>
        public bool JournalIsInBalance => DebitMinusCredits.Equals(0d);

        public JournalEntryReportViewModel(CubeViewModel cube, JournalEntryDto entry)
        {
            EntryNumber = entry.Descriptor.EntryNumber;
            Description = entry.Descriptor.Description;
            SelectedGroup = entry.Descriptor.Group;

            Status = EnumUtils.GetDisplayName(entry.Descriptor.Status);
            StatusIcon = JournalsUtils.GetStatusIcon(entry.Descriptor.Status);

            LastAuthor = entry.Descriptor.LastAuthor;
            LastUpdated = entry.Descriptor.LastUpdated;
            IntercoBatchId = entry.Descriptor.IntercoBatchId;

            JournalPrecision = cube.Precision;

            // Session dimensions come before header dimensions, each in the cube's order;
            // dimensions the entry has no selection for are omitted. Add throws if one name
            // appears in both cube lists.
            HeaderDimensionSelections = new Dictionary<string, string>();
            foreach (var sessionDimension in cube.SessionDimensions)
            {
                if (entry.HeaderSelections.TryGetValue(sessionDimension.Name, out var element))
                {
                    HeaderDimensionSelections.Add(sessionDimension.Name, element);
                }
            }
            foreach (var headerDimension in cube.HeaderDimensions)
            {
                if (entry.HeaderSelections.TryGetValue(headerDimension.Name, out var element))
                {
                    HeaderDimensionSelections.Add(headerDimension.Name, element);
                }
            }

            // Names of every cube line dimension, including ones a given line has no selection
            // for.
            LineDimensionNames = cube.LineDimensions.Select(dimension => dimension.Name).ToList();
            foreach (var entryLine in entry.Lines)
            {
                // Each line holds the entry line's own LineSelections dictionary, not a copy, and
                // the entry line's comment becomes its note.
                var line = new JournalEntryReportLineViewModel
                {
                    LineDimensionSelections = entryLine.LineSelections,
                    CrAsNegative = entryLine.IsCreditAccount,
                    PreAdjustedAmount = entryLine.PreAdjAmount,
                    DrAmount = entryLine.DebitAmount,
                    CrAmount = entryLine.CreditAmount,
                    PostAdjustedAmount = entryLine.PostAdjAmount,
                    Note = entryLine.Comment
                };

                Lines.Add(line);
            }

            // The total row is appended last, after all entry lines.
            AddTotalLine();
        }

        public void UpdateTotals()
        {
            // Finds the first line flagged as a total; if there is none, the overload below does
            // nothing.
            var totalLine = Lines.FirstOrDefault(line => line.IsTotalLine);
            UpdateTotals(totalLine);
        }

        public void UpdateTotals(JournalEntryReportLineViewModel totalLine)
        {
            // A null or non-total line is ignored, leaving the totals unchanged.
            if (totalLine?.IsTotalLine == true)
            {
                totalLine.CrAmount = Lines.Where(line => line.IsTotalLine == false).Sum(line => line.CrAmount);
                totalLine.DrAmount = Lines.Where(line => line.IsTotalLine == false).Sum(line => line.DrAmount);
                // The total row's post-adjusted amount is debits minus credits, e.g. 500 debit and
                // 300 credit give 200; its pre-adjusted amount stays at zero.
                totalLine.PostAdjustedAmount = totalLine.DrAmount - totalLine.CrAmount;
                TotalDrAmount = totalLine.DrAmount;
                TotalCrAmount = totalLine.CrAmount;
            }
        }

        /// <summary>
        /// Starts the total row at zero and flags it, so UpdateTotals leaves it out of the sums and
        /// fills it from the other lines.
        /// </summary>
        private void AddTotalLine()
        {
            var totalLine = new JournalEntryReportLineViewModel
            {
                LineDimensionSelections = new Dictionary<string, string>(),
                CrAsNegative = false,
                PreAdjustedAmount = 0.0,
                DrAmount = 0.0,
                CrAmount = 0.0,
                PostAdjustedAmount = 0.0,
                Note = "",
                IsTotalLine = true
            };

            Lines.Add(totalLine);

            UpdateTotals(totalLine);
        }
    }
}
