/*
 * Builds the editable state of one journal entry for the UI from a JournalEntryDto and the cube
 * metadata, and keeps its lines in order. The constructor copies the header fields, merges the
 * user's session elements with the journal's header selections, turns each DTO line into a
 * JournalEntryLineViewModel and then appends one total line. AddEmptyLine, AddNewLine and
 * DeleteLine change Lines and then call CreateOrSetTotalLineAtEnd, which keeps the total line last
 * and recomputes it through UpdateTotals. UpdateTotals also copies the sums into TotalDrAmount and
 * TotalCrAmount, which feed the balance check. Permission properties combine ActiveUserRoles with
 * the Status display text, and each line reads its read-only state back from this entry.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.Utils;
using ElneNia.Utils.Static;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    public class JournalEntryEditViewModel {
        #region Constructor
        /// <summary>
        /// Dereferences entry.Descriptor, entry.HeaderSelections, entry.Lines and sessionElements
        /// directly. The steps run in this order because the total line must come after every DTO
        /// line, and OriginalEntryNumber is read from the prefix and suffix that are already set.
        /// </summary>
        public JournalEntryEditViewModel (
            CubeViewModel cube
            , JournalEntryDto entry
            , string newEntryPrefix
            , List<SessionElement> sessionElements
            , string editingUser
            , ActiveUserRolesViewModel editingUserRoles
        ) {
            ActiveUserId = editingUser;
            ActiveUserRoles = editingUserRoles;
            _cube = cube;

            // Set the entry number related properties
            GeneralUtilities.SplitEntryNumberPrefixAndSuffix(
                entry.Descriptor.EntryNumber, out string entryPrefix, out string entrySuffix);
            NewEntryPrefix = newEntryPrefix;
            EntryPrefix = entryPrefix;
            EntrySuffix = entrySuffix;
            Description = entry.Descriptor.Description;
            SelectedGroup = entry.Descriptor.Group;

            // Set the status
            Status = entry.Descriptor.Status.GetDisplayName();
            StatusIcon = entry.Descriptor.Status.GetStatusIcon();

            // Set the last author, last update, and intercompany batch ID
            LastAuthor = entry.Descriptor.LastAuthor;
            LastUpdated = entry.Descriptor.LastUpdated;
            IntercoBatchId = entry.Descriptor.IntercoBatchId;

            // Session elements for journal
            UserSessionElements = sessionElements;
            // The journal list keeps the order and count of the user's session elements. For each
            // dimension the journal's header selection wins, otherwise the user's current element
            // is kept. Example: the user has Entity=E1 and Time=T1 and the journal header holds
            // Entity=E2, so the result is Entity=E2, Time=T1. HierarchyName is set to the
            // dimension name in both branches.
            JournalSessionElements = new List<SessionElement>(sessionElements.Count);
            foreach (SessionElement sessionElement in sessionElements) {
                // Does the Journal override the default for this dimension?
                if (entry.HeaderSelections.TryGetValue(
                        sessionElement.DimensionName, out string journalDimensionMember)
                ) {
                    JournalSessionElements.Add(new SessionElement() {
                        DimensionName = sessionElement.DimensionName
                        , HierarchyName = sessionElement.DimensionName
                        , ElementName = journalDimensionMember
                    });
                } else {
                    JournalSessionElements.Add(new SessionElement() {
                        DimensionName = sessionElement.DimensionName
                        , HierarchyName = sessionElement.DimensionName
                        , ElementName = sessionElement.ElementName
                    });
                }
            }

            // Cached data values
            JournalPrecision = _cube.Precision;

            // Set the dimensions
            HeaderDimensions = _cube.HeaderDimensions;
            LineDimensions = _cube.LineDimensions;

            // Set the header selections
            foreach (DimensionViewModel headerDim in HeaderDimensions) {
                // HeaderDimensions is the cube's own list, not a copy, so SelectedMember is
                // written on the cube's DimensionViewModel objects. Dimensions absent from the
                // entry keep whatever member they already had.
                if (entry.HeaderSelections.TryGetValue(headerDim.Name, out string headerSelection)) {
                    headerDim.SelectedMember = headerSelection;
                }
            }

            // Convert lines in entry to JournalLineViewModels
            foreach (JournalEntryLineDto line in entry.Lines) {
                // Every line shares the entry's LineDimensions list. Only dimensions that appear
                // in the DTO's LineSelections get a LineDimensionSelection here; the rest are
                // created on demand by GetLineDimensionSelection.
                JournalEntryLineViewModel lineViewModel = new JournalEntryLineViewModel(this) {
                    LineDimensions = this.LineDimensions
                    , CrAsNegative = line.IsCreditAccount
                    // Amounts
                    , PreAdjustedAmount = line.PreAdjAmount
                    , DrAmount = line.DebitAmount
                    , CrAmount = line.CreditAmount
                    , PostAdjustedAmount = line.PostAdjAmount
                    // Note
                    , Note = line.Comment
                };

                foreach (var lineDim in LineDimensions) {
                    if (line.LineSelections.TryGetValue(lineDim.Name, out string lineSelection)) {
                        lineViewModel.LineDimensionSelections.Add(
                            new LineDimensionSelection() {
                                Dimension = lineDim
                                , SelectedMember = lineSelection
                            }
                        );
                    }
                }
                Lines.Add(lineViewModel);
            }

            // Appended last so the total line follows every DTO line. AddTotalLine also runs
            // UpdateTotals, which sets TotalDrAmount and TotalCrAmount for the loaded lines.
            AddTotalLine();

            // Captured after the prefix and suffix are set, so later edits to EntryPrefix or
            // EntrySuffix change EntryNumber but leave this value as it was loaded.
            OriginalEntryNumber = this.EntryNumber;
        }
        #endregion Constructor

        #region Properties and Methods
        private readonly CubeViewModel _cube;

        public bool IsDirty { get; set; } = false;

        /// <summary>
        /// Saving needs both the role and an editable status; making current and reversing check
        /// only the role.
        /// </summary>
        public bool CanSave { get => ActiveUserRoles.CanSave && !IsEntryReadOnly; }
        public bool CanMakeCurrent { get => ActiveUserRoles.CanSave; }
        public bool CanReverse { get => ActiveUserRoles.CanSave; }

        /// <summary>
        /// When the current user is the last author, the CanApproveOwn role applies, otherwise
        /// CanApprove; the status text must also be in the summary view's approvable list. CanPost
        /// below follows the same pattern with the posting roles and statuses.
        /// </summary>
        public bool CanApprove { get =>
            (UserOwnsEntry ? ActiveUserRoles.CanApproveOwn : ActiveUserRoles.CanApprove)
            && JournalsSummaryView.CanApproveStatuses.Contains(Status); }

        public bool CanPost { get =>
            (UserOwnsEntry ? ActiveUserRoles.CanPostOwn : ActiveUserRoles.CanPost)
            && JournalsSummaryView.CanPostStatuses.Contains(Status); }

        public bool CanDelete { get =>
            ActiveUserRoles.CanDelete
            && JournalsSummaryView.CanDeleteStatuses.Contains(Status); }
        /// <summary>
        /// Ordinal, case-sensitive comparison of LastAuthor with ActiveUserId.
        /// </summary>
        public bool UserOwnsEntry { get => LastAuthor.Equals(ActiveUserId); }


        public ActiveUserRolesViewModel ActiveUserRoles { get; set; }

        public string ActiveUserId { get; set; }

        public int JournalPrecision { get; set; }
        [MaxLength(255, ErrorMessage = "Journal entry numbers cannot exceed 255 characters.")]
        public string NewEntryPrefix { get; set; }

        /// <summary>
        /// Always contains the separator: prefix "AB" and suffix "7" give "AB/7", and null or empty
        /// prefix and suffix give "/".
        /// </summary>
        public string EntryNumber { get => EntryPrefix + "/" + EntrySuffix; }
        public string EntryPrefix { get; set; }
        public string EntrySuffix { get; set; }

        public bool EntrySuffixIsReadOnly { get; set; }

        /// <summary>
        /// Returns the placeholder CSS class only when the suffix is null, empty or whitespace and
        /// the suffix field is editable; a read-only blank suffix gets no class.
        /// </summary>
        public string EntrySuffixExtraClass {
            get {
                if (string.IsNullOrWhiteSpace(EntrySuffix) && !EntrySuffixIsReadOnly) {
                    return "journal-description-item-na";
                }

                return "";
            }
        }

        public string OriginalEntryNumber { get; set; }

        /// <summary>
        /// With the display strings, "Unsaved" is new and editable and "Saved" is editable. Any
        /// other status text makes the entry, and every line through IsLineReadOnly, read-only.
        /// </summary>
        public bool IsEntryNew { get => Status == "Unsaved"; }
        public bool IsEntryReadOnly { get => (!IsEntryNew && Status != "Saved"); }

        public string Status { get; set; }

        public string StatusIcon { get; set; }

        [MaxLength(1000)]
        public string Description { get; set; }
        /// <summary>
        /// Unlike EntrySuffixExtraClass this uses IsNullOrEmpty, so a description made only of
        /// spaces does not get the placeholder class.
        /// </summary>
        public string EntryDescriptionExtraClass {
            get {
                if (string.IsNullOrEmpty(Description)) {
                    return "journal-description-item-na";
                } else {
                    return "";
                }
            }
        }

        /// <summary>
        /// The constructor does not fill Groups; SelectedGroup comes from the entry descriptor.
        /// </summary>
        public List<string> Groups { get; set; }
        public string SelectedGroup { get; set; }

        public List<SessionElement> JournalSessionElements { get; set; }
        public List<SessionElement> UserSessionElements { get; set; }

        public List<DimensionViewModel> HeaderDimensions { get; set; }
        public List<DimensionViewModel> LineDimensions { get; set; }

        public ObservableCollection<JournalEntryLineViewModel> Lines { get; set; } = new();

        public string LastAuthor { get; set; }
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Within this class these are written only by UpdateTotals(JournalEntryLineViewModel),
        /// from the total line's sums.
        /// </summary>
        public double TotalDrAmount { get; set; }
        public double TotalCrAmount { get; set; }

        // For Intercompany Journals
        // ID of Intercompany Matched Batch (if this journal belongs to a matched batch).
        public string IntercoBatchId { get; set; }

        /// <summary>
        /// TotalDrAmount and TotalCrAmount are copied from the total line whenever UpdateTotals
        /// runs.
        /// </summary>
        public double DebitMinusCredits { get => TotalDrAmount - TotalCrAmount; }
        /// <summary>
        /// Exact double comparison with zero, with no tolerance: debits 100 and credits 100
        /// balance, while debits 100.0001 and credits 100 do not.
        /// </summary>
        public bool JournalIsInBalance { get => DebitMinusCredits.Equals(0); }

        public string NumericFormat { get; set; } = "N2";

        /// <summary>
        /// Adds a new blank line to the journal entry.
        /// The new line is added to the end of the collection.
        /// </summary>
        public void AddEmptyLine() {

            JournalEntryLineViewModel newLine = new JournalEntryLineViewModel(this){ 
                LineDimensions = this.LineDimensions
                // Line selections
                , LineDimensionSelections = new()
                // Amounts
                , CrAsNegative = false
                , PreAdjustedAmount = 0
                , DrAmount = 0
                , CrAmount = 0
                , PostAdjustedAmount = 0
                // Note
                , Note = ""
            };

            // The new line is first appended after the total line, and CreateOrSetTotalLineAtEnd
            // then moves the total back to the end. Example: [A, B, Total] becomes [A, B, Total,
            // New] and then [A, B, New, Total].
            Lines.Add(newLine);

            CreateOrSetTotalLineAtEnd();
        }

        /// <summary>
        /// Adds a new blank line to the journal entry with the same values as an existing line.
        /// The available lines are added at the end of the collection, before the total line.
        /// </summary>
        /// <param name="copyFromLine">The JournalEntryLineViewModel to copy the values from.
        /// Set to null to add an empty line.</param>
        public void AddNewLine(JournalEntryLineViewModel copyFromLine = null) {
            if (copyFromLine == null) {
                AddEmptyLine();
                return;
            }

            // The copy gets its own selection objects, so editing its members leaves copyFromLine
            // unchanged. It also lands after the total line until CreateOrSetTotalLineAtEnd
            // reorders the lines, which recomputes the totals with the copied amounts.
            JournalEntryLineViewModel newLine = copyFromLine.Clone();
            Lines.Add(newLine);

            CreateOrSetTotalLineAtEnd();
        }


        /// <summary>
        /// Deletes a line from the journal entry at the specified index.
        /// </summary>
        /// <param name="lineIndex">The index of the line to remove.</param>
        public void DeleteLine(int lineIndex) {
            // The valid range is 0 to Lines.Count - 1. An index outside it throws
            // ArgumentOutOfRangeException, and a line flagged as total always throws
            // ArgumentException, so it cannot be removed this way.
            if (lineIndex >= 0 && lineIndex < Lines.Count) {
                JournalEntryLineViewModel lineToRemove = Lines[lineIndex];
                if (lineToRemove.IsTotalLine) {
                    throw new ArgumentException(
                        "Cannot delete the line from the entry because it is a subtotal.");
                }

                // Totals are recalculated after the line is removed.
                Lines.RemoveAt(lineIndex);
                UpdateTotals();
            } else {
                throw new ArgumentOutOfRangeException(
                    nameof(lineIndex), $"The specified line index does not exist in the entry: {lineIndex}.");
            }


            // Normally changes nothing, because removing a non-total line leaves the total last;
            // if no total line exists, one is created here.
            CreateOrSetTotalLineAtEnd();
        }

        /// <summary>
        /// Looks only at the first line flagged IsTotalLine. With none, including an empty Lines
        /// collection, a fresh total line is appended. If one exists but the last line is not a
        /// total line, it is moved to the end and recomputed. If the last line already is a total
        /// line, nothing changes and the sums are not refreshed.
        /// </summary>
        private void CreateOrSetTotalLineAtEnd() {
            JournalEntryLineViewModel totalLine = Lines.FirstOrDefault(line => line.IsTotalLine);
            JournalEntryLineViewModel? penultimateLine = Lines.Count > 0 ? Lines[Lines.Count - 1] : null;

            if (totalLine == null) {
                AddTotalLine();
            } else if (penultimateLine?.IsTotalLine != true) {
                int totalLineIndex = Lines.IndexOf(totalLine);
                Lines.RemoveAt(totalLineIndex);
                Lines.Add(totalLine);

                UpdateTotals(totalLine);
            }
        }

        /// <summary>
        /// Updates the total line (which is by definition the last one) with the current totals in the entry.
        /// </summary>
        public void UpdateTotals() {
            // Uses the first total line. If there is none, the overload does nothing and
            // TotalDrAmount and TotalCrAmount keep their previous values.
            JournalEntryLineViewModel totalLine = Lines.FirstOrDefault(line => line.IsTotalLine);
            UpdateTotals(totalLine);
        }

        /// <summary>
        /// Updates the total line with the current totals in the entry.
        /// </summary>
        /// <param name="totalLine">The line to update with the totals.</param>
        public void UpdateTotals(JournalEntryLineViewModel totalLine) {
            // Works only on a line flagged IsTotalLine and sums the raw DrAmount and CrAmount of
            // all other lines; CrAsNegative and PreAdjustedAmount take no part. Example: lines Dr
            // 100/Cr 0 and Dr 0/Cr 60 give a total of Dr 100 and Cr 60 with PostAdjustedAmount 40,
            // so DebitMinusCredits is 40 and the entry is out of balance.
            if (totalLine?.IsTotalLine == true) {
                totalLine.CrAmount = Lines.Where(line => !line.IsTotalLine).Sum(line => line.CrAmount);
                totalLine.DrAmount = Lines.Where(line => !line.IsTotalLine).Sum(line => line.DrAmount);
                totalLine.PostAdjustedAmount = totalLine.DrAmount - totalLine.CrAmount;
                TotalDrAmount = totalLine.DrAmount;
                TotalCrAmount = totalLine.CrAmount;
            }
        }

        /// <summary>
        /// Appends without checking for an existing total line. The constructor calls it on a list
        /// that has none, and CreateOrSetTotalLineAtEnd calls it only after finding none.
        /// </summary>
        private void AddTotalLine() {
            JournalEntryLineViewModel totalLine = new JournalEntryLineViewModel(this){
                LineDimensions = this.LineDimensions
                // Line selections
                , LineDimensionSelections = new()
                // Amounts
                , CrAsNegative = false
                , PreAdjustedAmount = 0
                , DrAmount = 0
                , CrAmount = 0
                , PostAdjustedAmount = 0
                // Note
                , Note = ""
                // Mark as total line
                , IsTotalLine = true
            };

            Lines.Add(totalLine);
            UpdateTotals(totalLine);
        }
        #endregion Properties and Methods
    }

    /// <summary>
    /// One editable row of a journal entry, also used for the total row. It takes its read-only
    /// state from the parent entry passed to the constructor and formats each amount with
    /// NumericFormat.
    /// </summary>
    public class JournalEntryLineViewModel {
        #region Constructors
        private readonly JournalEntryEditViewModel _entry;
        public JournalEntryLineViewModel(JournalEntryEditViewModel parentEntry) {
            _entry = parentEntry;
            NumericFormat = "N2";
            // Starts with an empty selection list, so the constructor's object initializers and
            // Clone can add to it straight away.
            LineDimensionSelections = new();
        }
        #endregion Constructors

        #region Properties and Methods
        public bool IsLineReadOnly { get => _entry.IsEntryReadOnly; }

        public string NumericFormat { get; set; }
        public bool IsTotalLine { get; set; }
        public bool CrAsNegative { get; set; }

        public List<LineDimensionSelection> LineDimensionSelections { get; set; }
        public List<DimensionViewModel> LineDimensions { get; set; }
        public double PreAdjustedAmount { get; set; }
        public string FormattedPreAdjustedAmount {
            get => GetFormattedValue(this.PreAdjustedAmount);
        }
        public double DrAmount { get; set; }
        public string FormattedDrAmount {
            get => GetFormattedValue(this.DrAmount);
        }
        public double CrAmount { get; set; }
        public string FormattedCrAmount {
            get => GetFormattedValue(this.CrAmount);
        }
        public double PostAdjustedAmount { get; set; }
        public string FormattedPostAdjustedAmount {
            get => GetFormattedValue(this.PostAdjustedAmount);
        }

        public string Note { get; set; }
        public bool HasNote { get => !string.IsNullOrWhiteSpace(Note); }

        /// <summary>
        /// Both use All, which returns true on an empty list, so a line with no selections counts
        /// as complete and as blank at the same time. A line with some but not all members chosen
        /// is neither.
        /// </summary>
        public bool IsComplete { get => LineDimensionSelections.All(selection => selection.IsSelected); }

        public bool IsBlank { get => LineDimensionSelections.All(selection => !selection.IsSelected); }


        /// <summary>
        /// Falls back to the invariant-culture text when NumericFormat is not a valid format
        /// string. With the default "N2" the current culture's separators apply, for example 1234.5
        /// gives "1,234.50" under en-US.
        /// </summary>
        private string GetFormattedValue(double value) {
            // Default to invariant format if we can't get a specific one (i.e. GBP)
            string formatted = value.ToString(CultureInfo.InvariantCulture);
            try {
                formatted = value.ToString(this.NumericFormat);
            }
            catch { } // do nothng, default to the initialized value

            return formatted;
        }

        /// <summary>
        /// Returns the existing selection for the dimension name, or creates, stores and returns
        /// one with no member, so repeated calls give the same object. Dimension is null when
        /// LineDimensions has no dimension of that name.
        /// </summary>
        public LineDimensionSelection GetLineDimensionSelection(string dimensionName) {
            LineDimensionSelection selection = LineDimensionSelections.FirstOrDefault(x => x.Dimension.Name == dimensionName);
            if (selection == null) {
                DimensionViewModel dimension = LineDimensions.FirstOrDefault(x => x.Name == dimensionName);
                selection = new LineDimensionSelection() {
                    Dimension = dimension,
                    SelectedMember = null
                };
                LineDimensionSelections.Add(selection);
            }
            return selection;
        }

        /// <summary>
        /// Shares the parent entry, the LineDimensions list and the Dimension objects with the
        /// source. It copies the amounts, note and IsTotalLine flag, and builds new
        /// LineDimensionSelection objects.
        /// </summary>
        public JournalEntryLineViewModel Clone() {
            JournalEntryLineViewModel clonedLine = new JournalEntryLineViewModel(_entry) {
                NumericFormat = this.NumericFormat,
                CrAsNegative = this.CrAsNegative,
                LineDimensions = this.LineDimensions,
                PreAdjustedAmount = this.PreAdjustedAmount,
                DrAmount = this.DrAmount,
                CrAmount = this.CrAmount,
                PostAdjustedAmount = this.PostAdjustedAmount,
                Note = this.Note,
                IsTotalLine = this.IsTotalLine,
            };

            // Deep copy the selections
            foreach (var selection in this.LineDimensionSelections) {
                clonedLine.LineDimensionSelections.Add(new LineDimensionSelection {
                    Dimension = selection.Dimension,
                    SelectedMember = selection.SelectedMember
                });
            }

            return clonedLine;
        }
        #endregion Properties and Methods
    }

    /// <summary>
    /// Pairs a line dimension with the chosen member name; IsSelected is false when SelectedMember
    /// is null or empty.
    /// </summary>
    public class LineDimensionSelection {
        public DimensionViewModel Dimension { get; set; }
        public string SelectedMember { get; set; }
        public bool IsSelected { get => !String.IsNullOrEmpty(SelectedMember); }
    }
}
