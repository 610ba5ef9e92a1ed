/*
 * Backs a journal entry definition editor. It holds the selected cube and definition names, six
 * fixed settings (number, description, group, debits, credits, comments) and two per-cube
 * collections of dimension selectors, and raises property-change notifications so a bound form can
 * show and edit them. ShowView raises StartEditingJournal and labels the fixed settings. It then
 * fills the selectors either from the first available cube for a new journal or from a stored
 * definition found through the controller's cache for the current workbook and sheet, clears every
 * dirty flag, and opens FormJournals modally with this object as its data context. While editing,
 * IsCurrentEntryDefinitionValid checks required formulas and line value counts,
 * BuildEntryDefinitionFromCurrent turns the settings back into an EntryDefinition, and
 * MarkedJournalUpdatesComplete raises FinishedEditingJournal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using ElneNia.SoltaRo.AddIn.Data;
using ElneNia.SoltaRo.AddIn.Data.Cache;
using ElneNia.SoltaRo.AddIn.Data.Utils;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using ElneNia.SoltaRo.AddIn.UI.Shared;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElneNia.SoltaRo.AddIn.UI.Journals
{
    /// <summary>
    /// Only the setters that call RaisePropertyChanged notify bound controls; reassigning the list
    /// properties, CachedController, CachedUserSession, XlApp, CurrentWorksheet or CreateNewJournal
    /// raises nothing.
    /// </summary>
    public class JournalDefinitionViewClass : INotifyPropertyChanged
    {
        #region Private Variables

        /// <summary>
        /// Written through the property setters everywhere except the constructor, which sets both
        /// fields directly, so no notification fires there.
        /// </summary>
        private string _selectedJournalDefinitionName;
        private string _selectedJournalCubeName;
        private SingleValueJournalSetting _journalNumber;
        private SingleValueJournalSetting _journalDescription;
        private SingleValueJournalSetting _journalGroup;
        /// <summary>
        /// Replaced wholesale, never cleared in place, each time the form is rebuilt for a cube or
        /// definition, so anything still holding the old instance sees no later changes.
        /// </summary>
        private ObservableCollection<SingleValueJournalSetting> _journalSessionAndHeaderMemberSelections;
        private ObservableCollection<MultiValueJournalSetting> _journalLineMemberSelections;
        private MultiValueJournalSetting _journalDebitSelections;
        private MultiValueJournalSetting _journalCreditSelections;
        private MultiValueJournalSetting _journalCommentSelections;
        /// <summary>
        /// Caption shared by every message box this class shows.
        /// </summary>
        private const string MessageBoxTitle = "SoltaRo for Excel";

        #endregion Private Variables

        #region Events

        /// <summary>
        /// Raised at the very start of ShowView, before any setting is prepared, so it carries the
        /// selected definition name as it stood on entry, which may be null or may be replaced
        /// later in ShowView.
        /// </summary>
        public event EventHandler<StartEditingJournalsEventArgs> StartEditingJournal;

        /// <summary>
        /// Does nothing when no handler is attached; being virtual, a subclass can intercept the
        /// event before handlers see it.
        /// </summary>
        protected virtual void OnStartEditingJournal(StartEditingJournalsEventArgs e)
        {
            this.StartEditingJournal?.Invoke(this, e);
        }

        /// <summary>
        /// Raised only through MarkedJournalUpdatesComplete, which forwards the id and saved flag
        /// its caller supplies.
        /// </summary>
        public event EventHandler<FinishedEditingJournalsEventArgs> FinishedEditingJournal;

        protected virtual void OnFinishedEditingJournal(FinishedEditingJournalsEventArgs e)
        {
            this.FinishedEditingJournal?.Invoke(this, e);
        }

        #endregion Events

        #region Constructors

        /// <summary>
        /// Creates every setting and collection up front so ShowView, ResetDirtyStatus,
        /// CurrentIsDirty and the validation code can dereference them without null checks.
        /// </summary>
        public JournalDefinitionViewClass()
        {
            this.AvailableJournalCubes = new List<string>();
            this.AvailableJournalDefinitions = new List<EntryDefinition>();

            this.JournalNumber = new SingleValueJournalSetting();
            this.JournalDescription = new SingleValueJournalSetting();
            this.JournalGroup = new SingleValueJournalSetting();
            this.JournalSessionAndHeaderMemberSelections = new ObservableCollection<SingleValueJournalSetting>();
            this.JournalLineMemberSelections = new ObservableCollection<MultiValueJournalSetting>();
            this.JournalDebitSelections = new MultiValueJournalSetting();
            this.JournalCreditSelections = new MultiValueJournalSetting();
            this.JournalCommentSelections = new MultiValueJournalSetting();

            _selectedJournalDefinitionName = null;
            _selectedJournalCubeName = null;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gives access to the SoltaRo cache for cube and workbook definitions; ShowView, both
        /// UpdateForm methods and BuildEntryDefinitionFromCurrent dereference it, so it must be set
        /// before any of them runs.
        /// </summary>
        internal Controller CachedController { get; set; }

        public string SelectedJournalCubeName
        {
            get { return _selectedJournalCubeName; }
            set
            {
                _selectedJournalCubeName = value;
                this.RaisePropertyChanged("SelectedJournalCubeName");
            }
        }

        /// <summary>
        /// Names of cubes a definition may use. New journals start on its first entry, and
        /// UpdateFormWithJournalSelection treats a stored cube missing from this list as no longer
        /// existing.
        /// </summary>
        public List<string> AvailableJournalCubes { get; set; }

        public string SelectedJournalDefinitionName
        {
            get { return _selectedJournalDefinitionName; }
            set
            {
                _selectedJournalDefinitionName = value;
                this.RaisePropertyChanged("SelectedJournalDefinitionName");
            }
        }

        /// <summary>
        /// Builds a fresh sorted copy of the definitions' names on every read, using the default
        /// string comparer, so callers may change the returned list freely; duplicates are kept and
        /// a null definitions list yields an empty list.
        /// </summary>
        public List<string> AvailableJournalDefinitionNames
        {
            get
            {
                if (this.AvailableJournalDefinitions == null)
                    return new List<string>(0);
                else
                {
                    var names = this.AvailableJournalDefinitions.Select(availableJournalDefinition => availableJournalDefinition.Name).ToList();
                    names.Sort();

                    return names;
                }
            }
        }

        /// <summary>
        /// ShowView and UpdateFormWithJournalSelection fall back to this list's first element, in
        /// list order rather than the sorted order of AvailableJournalDefinitionNames.
        /// </summary>
        public List<EntryDefinition> AvailableJournalDefinitions { get; set; }

        internal UserSession CachedUserSession { get; set; }

        internal Excel.Application XlApp { get; set; }

        /// <summary>
        /// Handed to every setting so it can work against the sheet; its parent workbook's name and
        /// its own name are also what UpdateFormWithJournalSelection uses to locate the stored
        /// definition.
        /// </summary>
        public Excel.Worksheet CurrentWorksheet { get; set; }

        /// <summary>
        /// Chooses ShowView's path: true starts from the first available cube with empty selectors,
        /// false loads a stored definition.
        /// </summary>
        public bool CreateNewJournal { get; set; }

        /// <summary>
        /// True when any of the six fixed settings or any session, header or line selector reports
        /// IsSettingDirty; a null fixed setting counts as clean. ResetDirtyStatus clears exactly
        /// this set of flags.
        /// </summary>
        public bool CurrentIsDirty
        {
            get
            {
                var numDirty = this.JournalNumber?.IsSettingDirty ?? false;
                var descDirty = this.JournalDescription?.IsSettingDirty ?? false;
                var groupDirty = this.JournalGroup?.IsSettingDirty ?? false;
                var debitsDirty = this.JournalDebitSelections?.IsSettingDirty ?? false;
                var creditsDirty = this.JournalCreditSelections?.IsSettingDirty ?? false;
                var commentsDirty = this.JournalCommentSelections?.IsSettingDirty ?? false;

                // Aggregate folds the flags with ||, visiting every selection rather than stopping
                // at the first dirty one; an empty collection gives false.
                var sessionHeaderDirty = this.JournalSessionAndHeaderMemberSelections.Aggregate(false, (current, selection) => current || selection.IsSettingDirty);
                var lineMemberDirty = this.JournalLineMemberSelections.Aggregate(false, (current, selection) => current || selection.IsSettingDirty);

                return (numDirty || descDirty || groupDirty || debitsDirty || creditsDirty || commentsDirty || sessionHeaderDirty || lineMemberDirty);
            }
        }

        /// <summary>
        /// Each setter below raises PropertyChanged on every assignment, even when the new value
        /// equals the old one.
        /// </summary>
        public SingleValueJournalSetting JournalNumber
        {
            get { return _journalNumber; }
            set
            {
                _journalNumber = value;
                this.RaisePropertyChanged("JournalNumber");

            }
        }

        public SingleValueJournalSetting JournalDescription
        {
            get { return _journalDescription; }
            set
            {
                _journalDescription = value;
                this.RaisePropertyChanged("JournalDescription");

            }
        }

        public SingleValueJournalSetting JournalGroup
        {
            get { return _journalGroup; }
            set
            {
                _journalGroup = value;
                this.RaisePropertyChanged("JournalGroup");
            }
        }
        /// <summary>
        /// Both UpdateForm methods assign a new collection here, which raises the notification
        /// while it is still empty; the selectors then arrive through ObservableCollection adds.
        /// </summary>
        public ObservableCollection<SingleValueJournalSetting> JournalSessionAndHeaderMemberSelections
        {
            get { return _journalSessionAndHeaderMemberSelections; }
            set
            {
                _journalSessionAndHeaderMemberSelections = value;
                this.RaisePropertyChanged("JournalSessionAndHeaderMemberSelections");
            }
        }

        public ObservableCollection<MultiValueJournalSetting> JournalLineMemberSelections
        {
            get { return _journalLineMemberSelections; }
            set
            {
                _journalLineMemberSelections = value;
                this.RaisePropertyChanged("JournalLineMemberSelections");
            }
        }

        public MultiValueJournalSetting JournalDebitSelections
        {
            get { return _journalDebitSelections; }
            set
            {
                _journalDebitSelections = value;
                this.RaisePropertyChanged("JournalDebitSelections");
            }
        }

        public MultiValueJournalSetting JournalCreditSelections
        {
            get { return _journalCreditSelections; }
            set
            {
                _journalCreditSelections = value;
                this.RaisePropertyChanged("JournalCreditSelections");
            }
        }

        public MultiValueJournalSetting JournalCommentSelections
        {
            get { return _journalCommentSelections; }
            set
            {
                _journalCommentSelections = value;
                this.RaisePropertyChanged("JournalCommentSelections");
            }
        }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Prepares the view and then blocks in a modal dialog until the form closes. Nothing is
        /// returned, so any outcome reaches callers only through FinishedEditingJournal or through
        /// this object's state.
        /// </summary>
        public void ShowView()
        {
            var eventArgs = new StartEditingJournalsEventArgs()
            {
                EntryDefinitionId = this.SelectedJournalDefinitionName
            };
            this.OnStartEditingJournal(eventArgs);

            // Every call relabels the fixed settings and clears their formulas. For an existing
            // journal, UpdateFormWithJournalSelection refills the formulas later; a new journal
            // keeps them empty. Each SettingKey is copied from a label text.
            this.JournalNumber.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalNumber.SettingDescription = "This specifies the entry number that will be stored in SoltaRo.";
            this.JournalNumber.SettingFormula = null;
            this.JournalNumber.SettingLabel = "Journal #: ";
            this.JournalNumber.SettingKey = this.JournalNumber.SettingLabel;

            this.JournalDescription.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalDescription.SettingDescription = "This specifies an entry description that will be stored in SoltaRo.";
            this.JournalDescription.SettingFormula = null;
            this.JournalDescription.SettingLabel = "Description: ";
            this.JournalDescription.SettingKey = this.JournalDescription.SettingLabel;

            this.JournalGroup.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalGroup.SettingDescription = "This specifies a valid SoltaRo group name that the journal entry can optionally be associated with in SoltaRo.";
            this.JournalGroup.SettingFormula = null;
            this.JournalGroup.SettingLabel = "Group: ";
            this.JournalGroup.SettingKey = this.JournalDescription.SettingLabel;

            this.JournalDebitSelections.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalDebitSelections.SettingDescription = "This specifies the debit values for the entry.";
            this.JournalDebitSelections.SettingFormula = null;
            this.JournalDebitSelections.SettingLabel = "Debits: ";
            this.JournalDebitSelections.SettingKey = this.JournalDebitSelections.SettingLabel;
            // The debit, credit and comment settings take indexes 997, 998 and 999, above the
            // ranges starting at 100 and 200 that the UpdateForm methods give to the dimension
            // selectors.
            this.JournalDebitSelections.SettingIndex = 997;

            this.JournalCreditSelections.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalCreditSelections.SettingDescription = "This specifies the credit values for the entry.";
            this.JournalCreditSelections.SettingFormula = null;
            this.JournalCreditSelections.SettingLabel = "Credits: ";
            this.JournalCreditSelections.SettingKey = this.JournalCreditSelections.SettingLabel;
            this.JournalCreditSelections.SettingIndex = 998;

            this.JournalCommentSelections.CurrentWorksheet = this.CurrentWorksheet;
            this.JournalCommentSelections.SettingDescription = "This specifies a comment field that can optionally be associated with each line of the entry.";
            this.JournalCommentSelections.SettingFormula = null;
            this.JournalCommentSelections.SettingLabel = "Comments: ";
            this.JournalCommentSelections.SettingKey = this.JournalCommentSelections.SettingLabel;
            this.JournalCommentSelections.SettingIndex = 999;

            // The new-journal path needs at least one available cube; indexing an empty list
            // throws ArgumentOutOfRangeException before the form opens.
            if (this.CreateNewJournal)
            {
                this.SelectedJournalCubeName = this.AvailableJournalCubes[0];
                this.UpdateFormWithCubeSelection();
            }
            else
            {
                // With no name given, the first definition in list order is chosen, not the first
                // in the sorted name list.
                if (string.IsNullOrWhiteSpace(this.SelectedJournalDefinitionName))
                {
                    this.SelectedJournalDefinitionName = this.AvailableJournalDefinitions[0].Name;
                }
                else
                {
                    // Both the selected name and each candidate pass through
                    // StringUtils.StripSpacesFromString before the comparison, so names that
                    // differ only in what that helper removes still match. The stored spelling of
                    // the match replaces the selected name, and when nothing matches the first
                    // definition is used.
                    var selectedJournalKey = StringUtils.StripSpacesFromString(this.SelectedJournalDefinitionName);
                    var matchingDefinition =
                        this.AvailableJournalDefinitions.FirstOrDefault(availableJournalDefinition =>
                            StringUtils.StripSpacesFromString(availableJournalDefinition.Name) == selectedJournalKey);
                    this.SelectedJournalDefinitionName = matchingDefinition?.Name ?? this.AvailableJournalDefinitions[0].Name;
                }

                // Loads the chosen definition's formulas and rebuilds the dimension selectors; it
                // may itself switch to another definition or cube and show a message box.
                this.UpdateFormWithJournalSelection();
            }

            // Runs after all loading so that values written while the form was being filled do not
            // count as user edits.
            this.ResetDirtyStatus();

            // FormJournals binds to this object through DataContext; ShowDialog does not return
            // until that window closes.
            var formJournals = new FormJournals
            {
                DataContext = this,
                ShowActivated = true,
                ShowInTaskbar = true
            };
            formJournals.ShowDialog();
        }

        #endregion Public methods

        #region Internal methods

        /// <summary>
        /// Collects every failing check rather than stopping at the first, shows them together in
        /// one error box, and returns true only when none failed. numLines becomes the largest
        /// value count among debits, credits and line selectors; comment values are compared
        /// against it but never raise it.
        /// </summary>
        internal bool IsCurrentEntryDefinitionValid()
        {
            // isInvalid becomes true as soon as any check fails. The method returns its negation, so
            // a true result means no problems were found.
            var isInvalid = false;
            var invalidReasons = new List<string>();
            // Worked example: 3 debit values, 1 credit value and one line dimension with 3 values
            // give numLines 3.
            var numLines = 0;

            if (string.IsNullOrWhiteSpace(this.SelectedJournalCubeName))
            {
                invalidReasons.Add("- Cube not specified.");
                isInvalid = true;
            }

            if (string.IsNullOrWhiteSpace(this.SelectedJournalDefinitionName))
            {
                invalidReasons.Add("- Journal definition name not specified.");
                isInvalid = true;
            }

            // Journal number and description must have a formula; group is optional and is never
            // checked here.
            if (string.IsNullOrWhiteSpace(this.JournalNumber.SettingFormula))
            {
                invalidReasons.Add("- Journal number not specified.");
                isInvalid = true;
            }

            if (string.IsNullOrWhiteSpace(this.JournalDescription.SettingFormula))
            {
                invalidReasons.Add("- Journal description not specified.");
                isInvalid = true;
            }

            // A debit formula that yields no values fails in the same way as a missing formula.
            if (string.IsNullOrWhiteSpace(this.JournalDebitSelections.SettingFormula) || this.JournalDebitSelections.SettingValues.Count == 0)
            {
                invalidReasons.Add("- Debit amounts not specified.");
                isInvalid = true;
            }

            if (this.JournalDebitSelections.SettingValues.Count > numLines)
                numLines = this.JournalDebitSelections.SettingValues.Count;

            if (string.IsNullOrWhiteSpace(this.JournalCreditSelections.SettingFormula) || this.JournalCreditSelections.SettingValues.Count == 0)
            {
                invalidReasons.Add("- Credit amounts not specified.");
                isInvalid = true;
            }

            if (this.JournalCreditSelections.SettingValues.Count > numLines)
                numLines = this.JournalCreditSelections.SettingValues.Count;

            // Session and header selectors need only a formula; their value counts are never
            // examined.
            foreach (var selection in this.JournalSessionAndHeaderMemberSelections)
            {
                if (string.IsNullOrWhiteSpace(selection.SettingFormula))
                {
                    invalidReasons.Add("- " + selection.SettingLabel + " not specified.");
                    isInvalid = true;
                }
            }

            // A line selector with no values is reported here and reported again by the count
            // check further down whenever numLines is not zero, because 0 is neither numLines nor
            // 1.
            foreach (var selection in this.JournalLineMemberSelections)
            {
                if (string.IsNullOrWhiteSpace(selection.SettingFormula) || selection.SettingValues.Count == 0)
                {
                    invalidReasons.Add("- " + selection.SettingLabel + " not specified.");
                    isInvalid = true;
                }
                if (selection.SettingValues.Count > numLines)
                    numLines = selection.SettingValues.Count;
            }

            // A list passes when it holds exactly one value or exactly numLines values: with
            // numLines 3, debit counts of 3 or 1 pass and a count of 2 fails.
            if (!string.IsNullOrWhiteSpace(this.JournalDebitSelections.SettingFormula) && this.JournalDebitSelections.SettingValues.Count != 0)
            {
                // This block runs only when a debit formula is set and yields values.
                if ((numLines != this.JournalDebitSelections.SettingValues.Count) && (this.JournalDebitSelections.SettingValues.Count != 1))
                {
                    invalidReasons.Add("- Number of debit amounts not compatible with one or more other line settings.");
                    isInvalid = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(this.JournalCreditSelections.SettingFormula) && this.JournalCreditSelections.SettingValues.Count != 0)
            {
                if ((numLines != this.JournalCreditSelections.SettingValues.Count) && (this.JournalCreditSelections.SettingValues.Count != 1))
                {
                    invalidReasons.Add("- Number of credit amounts not compatible with one or more other line settings.");
                    isInvalid = true;
                }
            }

            // Comments are checked only when a formula with values exists, and because they never
            // raise numLines, 4 comment values against 3 debit lines fail.
            if (!string.IsNullOrWhiteSpace(this.JournalCommentSelections.SettingFormula) && this.JournalCommentSelections.SettingValues.Count != 0)
            {
                if ((numLines != this.JournalCommentSelections.SettingValues.Count) && (this.JournalCommentSelections.SettingValues.Count != 1))
                {
                    invalidReasons.Add("- Number of per-line comment values not compatible with one or more other line settings.");
                    isInvalid = true;
                }
            }

            // Unlike the debit, credit and comment checks, this one also runs for selectors whose
            // formula is empty or whose value list is empty.
            foreach (var lineMemberSelection in this.JournalLineMemberSelections)
            {
                if (numLines != lineMemberSelection.SettingValues.Count && lineMemberSelection.SettingValues.Count != 1)
                {
                    invalidReasons.Add("- " + lineMemberSelection.SettingLabel + " number of elements not compatible with one or more other line settings.");
                    isInvalid = true;
                }
            }

            if (isInvalid)
            {
                // Reasons are listed in the order the checks ran, each already prefixed with a
                // dash.
                MessageBox.Show("Please fix the following errors in the journal entry definition: \n\n" + string.Join("\n", invalidReasons),
                    MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return !isInvalid;
        }

        /// <summary>
        /// Copies the current formulas, not evaluated values, into a new EntryDefinition, with Id
        /// taken from the journal number formula. The cube definition is looked up again by
        /// SelectedJournalCubeName to sort single-value selectors into session or header elements.
        /// Every line selector becomes a line element in collection order, with its SettingKey as
        /// the dimension. Selectors are added even when their formula is null.
        /// </summary>
        internal EntryDefinition BuildEntryDefinitionFromCurrent()
        {
            var entryDefinition = new EntryDefinition
            {
                Cube = this.SelectedJournalCubeName,
                Name = this.SelectedJournalDefinitionName,

                Id = this.JournalNumber.SettingFormula,
                Description = this.JournalDescription.SettingFormula,
                Group = this.JournalGroup.SettingFormula,

                Debits = this.JournalDebitSelections.SettingFormula,
                Credits = this.JournalCreditSelections.SettingFormula,
                Comments = this.JournalCommentSelections.SettingFormula,
            };

            var cubeDefinition = this.CachedController.SoltaRoCache.GetCubeDefinitionCache(this.SelectedJournalCubeName);

            foreach (var sessionAndHeaderElement in this.JournalSessionAndHeaderMemberSelections)
            {
                var entryDefinitionElement = new EntryDefinitionElem
                {
                    Dimension = sessionAndHeaderElement.SettingKey,
                    Element = sessionAndHeaderElement.SettingFormula
                };

                // The loop does not break, so if several cube dimensions share the key, the last
                // one decides. Session dimensions of the cube go to SessionElems. All others, including
                // keys with no matching dimension, go to HeaderElems.
                var isSessionElem = false;
                foreach (var cubeDimension in cubeDefinition.CubeDimensions)
                {
                    if (cubeDimension.Name == sessionAndHeaderElement.SettingKey)
                    {
                        isSessionElem = cubeDefinition.SessionDimensions.Contains(cubeDimension);
                    }
                }

                if (isSessionElem)
                {
                    entryDefinition.SessionElems.Add(entryDefinitionElement);
                }
                else
                {
                    entryDefinition.HeaderElems.Add(entryDefinitionElement);
                }
            }

            foreach (var lineElem in this.JournalLineMemberSelections)
            {
                var entryDefinitionElement = new EntryDefinitionElem
                {
                    Dimension = lineElem.SettingKey,
                    Element = lineElem.SettingFormula
                };

                entryDefinition.LineElems.Add(entryDefinitionElement);
            }

            return entryDefinition;
        }

        /// <summary>
        /// Changes no state; it only packages the caller's id and saved flag into
        /// FinishedEditingJournal.
        /// </summary>
        internal void MarkedJournalUpdatesComplete(string entryDefinitionId, bool savedChanges)
        {
            var eventArgs = new FinishedEditingJournalsEventArgs
            {
                EntryDefinitionId = entryDefinitionId,
                ChangesMade = savedChanges
            };
            this.OnFinishedEditingJournal(eventArgs);
        }

        /// <summary>
        /// Rebuilds the session/header and line selectors for SelectedJournalCubeName with empty
        /// formulas and clear dirty flags, discarding earlier selections but leaving the six fixed
        /// settings untouched. If the cube is not in the cache, it shows an error and returns,
        /// keeping the previous selectors.
        /// </summary>
        internal void UpdateFormWithCubeSelection()
        {
            // Setup and initialize SessionElems
            var cubeDefinition = this.CachedController.SoltaRoCache.GetCubeDefinitionCache(this.SelectedJournalCubeName);

            if (cubeDefinition == null)
            {
                MessageBox.Show("Unable to retrieve settings for the specified cube: " + this.SelectedJournalCubeName,
                    MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }

            this.JournalSessionAndHeaderMemberSelections = new ObservableCollection<SingleValueJournalSetting>();
            // Selectors are numbered in the cube's dimension order from 100, so three
            // session/header dimensions get 100, 101 and 102; line selectors restart at 200.
            int i = 100;
            foreach (var dimensionDefinition in cubeDefinition.SessionAndHeaderDimensions)
            {
                var singleSelector = new SingleValueJournalSetting
                {
                    CurrentWorksheet = this.CurrentWorksheet,
                    SettingDescription = "Specifies the " + dimensionDefinition.Name + " element that should be used when saving/posting this entry.",
                    SettingLabel = dimensionDefinition.Name + ":",
                    SettingFormula = null,
                    SettingKey = dimensionDefinition.Name,
                    SettingIndex = i,
                    IsSettingDirty = false
                };
                i++;

                this.JournalSessionAndHeaderMemberSelections.Add(singleSelector);
            }

            // Setup and initialize LineElems
            this.JournalLineMemberSelections = new ObservableCollection<MultiValueJournalSetting>();
            i = 200;
            foreach (var dimensionDefinition in cubeDefinition.LineDimensions)
            {
                var multiSelector = new MultiValueJournalSetting
                {
                    CurrentWorksheet = this.CurrentWorksheet,
                    SettingDescription = "Specifies the " + dimensionDefinition.Name + " elements that should be used when saving/posting this entry.",
                    SettingLabel = dimensionDefinition.Name + ":",
                    SettingFormula = null,
                    SettingKey = dimensionDefinition.Name,
                    SettingIndex = i,
                    IsSettingDirty = false
                };
                i++;

                this.JournalLineMemberSelections.Add(multiSelector);
            }
        }

        /// <summary>
        /// Loads the stored definition named by SelectedJournalDefinitionName for the current sheet
        /// into the form. The lookup goes from worksheet to parent workbook name, workbook cache,
        /// sheet entry view and finally definition by name. A null at any step after the workbook
        /// leads to the fallback on the first available definition.
        /// </summary>
        internal void UpdateFormWithJournalSelection()
        {
            var sheetName = this.CurrentWorksheet?.Name;
            // Parent is cast with as, so a parent that is not a Workbook is handled in the same
            // way as a missing worksheet.
            var workbook = (sheetName != null) ? this.CurrentWorksheet.Parent as Excel.Workbook : null;

            if (workbook == null)
            {
                MessageBox.Show("Error reading journal information from current workbook. Please reopen this workbook and try again.'",
                    MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }

            var workbookCache = this.CachedController.SoltaRoCache.GetWorkbookDefinitionCache(workbook.Name);
            var entryDefView = workbookCache?.GetSheetEntryView(sheetName);
            var entryDefinition = entryDefView?.GetEntryDefinition(this.SelectedJournalDefinitionName);

            if (entryDefinition == null)
            {
                // When falling back, both the selected name and the definition object switch to
                // the first list entry once the message is dismissed.
                if (this.AvailableJournalDefinitions?[0] != null)
                {
                    MessageBox.Show("Unable to find specified journal entry definition '" + this.SelectedJournalDefinitionName + "'. Defaulting to first available definition.",
                        MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.SelectedJournalDefinitionName = this.AvailableJournalDefinitions[0].Name;
                    entryDefinition = this.AvailableJournalDefinitions[0];
                }
                else
                {
                    MessageBox.Show("Unable to find specified journal entry definition; please add a new journal entry definition or reopen this workbook and try again.",
                        MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return;
                }
            }

            var cubeDefinition = entryDefinition != null
                ? this.CachedController.SoltaRoCache.GetCubeDefinitionCache(entryDefinition.Cube)
                : null;

            // A cube is treated as gone when the cache has no definition for it or when it is not
            // among AvailableJournalCubes. The first available cube replaces it, and its name is
            // written back into the definition object's Cube.
            if (cubeDefinition == null || !this.AvailableJournalCubes.Contains(cubeDefinition.Name))
            {
                MessageBox.Show("Cube specified in journal entry definition '" + (cubeDefinition?.Name ?? "") + " no longer exists; resetting to first available cube.",
                    MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                cubeDefinition = this.CachedController.SoltaRoCache.GetCubeDefinitionCache(this.AvailableJournalCubes[0]);
                entryDefinition.Cube = cubeDefinition.Name;
            }

            this.SelectedJournalCubeName = cubeDefinition.Name;

            // The fixed settings take the stored formulas as they are, so a null Group leaves that
            // setting empty.
            this.JournalNumber.SettingFormula = entryDefinition.Id;
            this.JournalDescription.SettingFormula = entryDefinition.Description;
            this.JournalGroup.SettingFormula = entryDefinition.Group;

            this.JournalDebitSelections.SettingFormula = entryDefinition.Debits;
            this.JournalCreditSelections.SettingFormula = entryDefinition.Credits;
            this.JournalCommentSelections.SettingFormula = entryDefinition.Comments;

            // Setup and initialize SessionElems
            this.JournalSessionAndHeaderMemberSelections = new ObservableCollection<SingleValueJournalSetting>();
            // Selectors are rebuilt with the same numbering as in UpdateFormWithCubeSelection,
            // then filled from the definition by matching dimension names. Stored elements for
            // dimensions the cube no longer has are dropped, because only the cube's own
            // dimensions are visited.
            int i = 100;
            foreach (var dimensionDefinition in cubeDefinition.SessionAndHeaderDimensions)
            {
                var singleSelector = new SingleValueJournalSetting
                {
                    CurrentWorksheet = this.CurrentWorksheet,
                    SettingDescription = "Specifies the " + dimensionDefinition.Name + " element that should be used when saving/posting this entry.",
                    SettingFormula = null,
                    SettingKey = dimensionDefinition.Name,
                    SettingLabel = dimensionDefinition.Name + ":",
                    SettingIndex = i,
                    IsSettingDirty = false
                };

                // Takes the first session element and the first header element for this dimension;
                // when both exist the session value wins, so session A and header B give A.
                var sessionValue = entryDefinition.SessionElems.Where(sessionElem => sessionElem.Dimension == dimensionDefinition.Name).Select(sessionElem => sessionElem.Element).FirstOrDefault();
                var headerValue = entryDefinition.HeaderElems.Where(headerElem => headerElem.Dimension == dimensionDefinition.Name).Select(headerElem => headerElem.Element).FirstOrDefault();
                if (headerValue != null || sessionValue != null)
                {
                    singleSelector.SettingFormula = sessionValue ?? headerValue;
                }

                i++;
                this.JournalSessionAndHeaderMemberSelections.Add(singleSelector);
            }

            // Setup and initialize LineElems
            this.JournalLineMemberSelections = new ObservableCollection<MultiValueJournalSetting>();
            i = 200;
            foreach (var dimensionDefinition in cubeDefinition.LineDimensions)
            {
                var multiSelector = new MultiValueJournalSetting
                {
                    CurrentWorksheet = this.CurrentWorksheet,
                    SettingDescription = "Specifies the " + dimensionDefinition.Name + " elements that should be used when saving/posting this entry.",
                    SettingFormula = null,
                    SettingKey = dimensionDefinition.Name,
                    SettingLabel = dimensionDefinition.Name + ":",
                    SettingIndex = i,
                    IsSettingDirty = false
                };

                // Only the first stored line element for a dimension is used; with none, the
                // selector keeps a null formula.
                var settingValue = entryDefinition.LineElems.Where(lineElem => lineElem.Dimension == dimensionDefinition.Name).Select(lineElem => lineElem.Element).FirstOrDefault();
                if (settingValue != null)
                {
                    multiSelector.SettingFormula = settingValue;
                }

                i++;
                this.JournalLineMemberSelections.Add(multiSelector);
            }
        }

        /// <summary>
        /// Clears the dirty flag on the six fixed settings and on each selector currently in both
        /// collections. ShowView calls it only after loading finishes; selectors created later by
        /// the UpdateForm methods are built with the flag already false.
        /// </summary>
        internal void ResetDirtyStatus()
        {
            this.JournalNumber.IsSettingDirty = false;
            this.JournalDescription.IsSettingDirty = false;
            this.JournalGroup.IsSettingDirty = false;

            this.JournalDebitSelections.IsSettingDirty = false;
            this.JournalCreditSelections.IsSettingDirty = false;
            this.JournalCommentSelections.IsSettingDirty = false;
            
            foreach (var selection in this.JournalSessionAndHeaderMemberSelections)
            {
                selection.IsSettingDirty = false;
            }

            foreach (var selection in this.JournalLineMemberSelections)
            {
                selection.IsSettingDirty = false;
            }
        }

        #endregion Internal methods

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name must match a property exactly for bindings to refresh it. Nothing is raised
        /// when there are no subscribers, and a new args object is created on each call.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged implementation
    }
}
