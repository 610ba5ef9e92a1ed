/*
 * Code-behind for a WPF window whose DataContext is a JournalDefinitionViewClass. Combo selections
 * push the chosen cube or definition into the view, and the reference buttons open a range picker
 * over the active Excel sheet. Save validates the entry, builds the definition and writes it
 * through the workbook's definition cache before closing. The Closed handler passes the saved flag
 * to MarkedJournalUpdatesComplete.
 */
using System.Windows;
using System.Windows.Controls;
using ElneNia.SoltaRo.AddIn.UI.Shared;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElneNia.SoltaRo.AddIn.UI.Journals
{
    /// <summary>
    /// Interaction logic for FormJournals.xaml: edits one entry definition of the active sheet and, on
    /// Save, stores it in the sheet. Closing always reports the end of editing.
    /// </summary>
    public partial class FormJournals : Window
    {
        /// <summary>
        /// Set only after a successful save and read in the Closed handler, so any other way of
        /// closing the window reports false.
        /// </summary>
        private bool _saved;

        public FormJournals()
        {
            InitializeComponent();
        }

        private JournalDefinitionViewClass View => (JournalDefinitionViewClass)DataContext;

        private void ComboCubes_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded check skips selection events raised while the window is still being
            // built. An empty AddedItems means a deselection, which is ignored.
            if (IsLoaded && e.AddedItems.Count > 0) View.UpdateFormWithCubeSelection();
        }

        private void ComboDefinitions_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || e.AddedItems.Count == 0) return;
            View.SelectedJournalDefinitionName = (string)e.AddedItems[0];
            View.UpdateFormWithJournalSelection();
            // Dirty status is reset after the chosen definition is loaded, so switching
            // definitions does not count as an unsaved edit.
            View.ResetDirtyStatus();
        }

        private void SelectReference_Click(object sender, RoutedEventArgs e)
        {
            var setting = ((Button)sender).Tag;
            // The button's Tag is expected to hold either a single-value or a multi-value setting,
            // and the formula is read from whichever type it is.
            var formula = setting is SingleValueJournalSetting single ? single.SettingFormula : ((MultiValueJournalSetting)setting).SettingFormula;
            // AllowSingleCellOnly restricts a single-value setting to one cell, while a
            // multi-value setting may pick a range.
            var refEdit = new FormRefEdit(View.XlApp, View.CurrentWorksheet.Parent as Excel.Workbook, View.CurrentWorksheet, this, formula)
            {
                AllowSingleCellOnly = setting is SingleValueJournalSetting,
                UseSheetInAddress = true
            };
            refEdit.ShowDialog();
            // Cancelling the picker leaves the setting's formula unchanged.
            if (!refEdit.SelectionMade) return;

            if (setting is SingleValueJournalSetting singleSetting) singleSetting.SettingFormula = refEdit.TxtRefEdit.Text;
            else ((MultiValueJournalSetting)setting).SettingFormula = refEdit.TxtRefEdit.Text;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!View.IsCurrentEntryDefinitionValid()) return;

            var definition = View.BuildEntryDefinitionFromCurrent();
            var sheet = View.CurrentWorksheet;
            var workbookName = ((Excel.Workbook)sheet.Parent).Name;
            // The sheet is passed by ref, so PutEntryDefinition may replace the worksheet
            // reference. Whether named ranges are made visible comes from the user session.
            View.CachedController.SoltaRoCache.GetWorkbookDefinitionCache(workbookName)
                .PutEntryDefinition(ref sheet, definition, View.CachedUserSession.MakeNamedRangesVisible);
            _saved = true;
            Close();
        }

        private void FormJournals_OnClosed(object sender, System.EventArgs e)
        {
            View.MarkedJournalUpdatesComplete(View.SelectedJournalDefinitionName, _saved);
        }
    }
}
