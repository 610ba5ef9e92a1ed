/*
 * Window that lists batch journal items from a BatchPostViewClass data context and applies one
 * status change to every checked row. A header checkbox and the row checkboxes keep each other in
 * step, with the SelectingItems flag stopping them from feeding back into each other. The save,
 * approve, post and delete buttons all go through PerformBatchUpdateAction. That method runs the
 * journal action per checked row, refreshes the cached entry statuses once, then copies the
 * refreshed status back into each successful row. Copying grid rows to the clipboard rewrites the
 * checkbox column and the column at display index 6 into plain text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneNia.SoltaRo.AddIn.Data;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using System.Windows.Forms;
using ElneNia.SoltaRo.Framework.Data.Journals;
using UserControl = System.Windows.Controls.UserControl;
using CheckBox = System.Windows.Controls.CheckBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.Forms.MessageBox;

namespace ElneNia.SoltaRo.AddIn.UI.BatchPost
{
    /// <summary>
    /// Interaction logic for FormBatchPost.xaml
    /// </summary>
    public partial class FormBatchPost : Window
    {
        private const string MessageBoxTitle = "SoltaRo Settings";

        /// <summary>
        /// Set while the header handler changes every item's JournalSelected, so the row handler
        /// returns early instead of recomputing the header state partway through the loop.
        /// </summary>
        private bool SelectingItems { get; set; }

        public FormBatchPost()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Allows user to select-all/unselect-all any check boxes in column through the header checkbox.
        /// </summary>
        private void HeaderCheckBox_OnChange(object sender, RoutedEventArgs e)
        {
            if (SelectingItems) return;
            BatchPostViewClass batchPostInfo;
            if (GetBatchPostViewClass(out batchPostInfo))
            {
                SelectingItems = true;
                foreach (BatchPostJournalItem item in batchPostInfo.BatchPostJournals)
                {
                    // A null (indeterminate) header counts as false here, so a header left in that
                    // state clears every row.
                    item.JournalSelected = CheckBoxHeader.IsChecked.GetValueOrDefault();
                }
            }
            // Reset outside the if, so the flag is cleared on both paths.
            SelectingItems = false;
        }

        /// <summary>
        /// Synchronize checkbox header whenever items are independently checked.
        /// </summary>
        private void CheckboxSelected_CheckedChange(object sender, RoutedEventArgs e)
        {
            if (SelectingItems) return;
            BatchPostViewClass batchPostInfo;
            if (GetBatchPostViewClass(out batchPostInfo))
            {
                // If no item is selected or all are, the header takes AllItemsSelected (false or
                // true). Otherwise it goes indeterminate. For example, with 1 of 3 rows checked it
                // shows null.
                CheckBoxHeader.IsChecked = !batchPostInfo.SomeItemsSelected || batchPostInfo.AllItemsSelected ? batchPostInfo.AllItemsSelected : (bool?)null;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The four action buttons differ only in the target status and the message shown on
            // rows that succeed.
            PerformBatchUpdateAction(JournalEntryStatus.Saved, "Entry saved successfully!");
        }

        private void Approve_Click(object sender, RoutedEventArgs e)
        {
            PerformBatchUpdateAction(JournalEntryStatus.Approved, "Entry approved successfully!");
        }
        private void Post_Click(object sender, RoutedEventArgs e)
        {
            PerformBatchUpdateAction(JournalEntryStatus.Posted, "Entry posted successfully!");
        }
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            PerformBatchUpdateAction(JournalEntryStatus.Deleted, "Entry deleted successfully!");
        }

        private void FormBatchPost_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Closing does not return, so the Space check below still runs for the same key event.
            if (e.Key == Key.Escape)
            {
                Close();
            }

            // Space toggles only the row that owns the first selected cell, even when cells in
            // several rows are selected.
            if (e.Key == Key.Space && DataGridJournals.SelectedCells != null &&
                DataGridJournals.SelectedCells.Count > 0)
            {
                BatchPostJournalItem item = DataGridJournals.SelectedCells[0].Item as BatchPostJournalItem;
                if (item != null) item.JournalSelected = !item.JournalSelected;
            }
        }

        /// <summary>
        /// Clip the checkbox column's "ClipboardContentBinding" callbacks, replacing them with constant.
        /// </summary>
        private void DataGridJournals_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // The column header row passes through unchanged.
            if (!e.IsColumnHeadersRow)
            {
                // Cells are rebuilt as new instances, because a DataGridClipboardCellContent's
                // content cannot be set in place.
                List<DataGridClipboardCellContent> newCells = new List<DataGridClipboardCellContent>();
                for (int i = 0; i < e.ClipboardRowContent.Count; i++)
                {
                    DataGridClipboardCellContent clipboardCell = e.ClipboardRowContent[i];
                    // Matching uses display position, so if the user reorders columns, other
                    // columns get these rewrites. Column 0's content is cast to bool and written
                    // as "X" when checked or an empty string otherwise.
                    if (clipboardCell.Column.DisplayIndex == 0)
                    {
                        newCells.Add(new DataGridClipboardCellContent(clipboardCell.Item, clipboardCell.Column, (bool) clipboardCell.Content ? "X" : ""));
                    }
                    else if (clipboardCell.Column.DisplayIndex == 6 && clipboardCell.Content != null)
                    {
                        // Newlines become spaces so a multi-line value stays on one clipboard row.
                        // For example, "a\nb" becomes "a b".
                        newCells.Add(new DataGridClipboardCellContent(clipboardCell.Item, clipboardCell.Column, clipboardCell.Content.ToString().Replace("\n", " ")));
                    }
                    else
                    {
                        newCells.Add(new DataGridClipboardCellContent(clipboardCell.Item, clipboardCell.Column, clipboardCell.Content));
                    }
                }
                e.ClipboardRowContent.Clear();
                e.ClipboardRowContent.AddRange(newCells);
            }
        }

        /// <summary>
        /// Returns false and shows an error box when DataContext is not a BatchPostViewClass.
        /// Callers must check the result before using batchPostInfo.
        /// </summary>
        private bool GetBatchPostViewClass(out BatchPostViewClass batchPostInfo)
        {
            batchPostInfo = DataContext as BatchPostViewClass;
            if (batchPostInfo != null)
            {
                return true;
            }

            MessageBox.Show("Error: lost reference to batch post view data.", MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Runs in two passes around a single cache refresh. The first pass runs the action on each
        /// checked row and records its outcome. The refresh then updates cached statuses. The
        /// second pass copies the new status, last updater and time into rows that succeeded.
        /// </summary>
        internal void PerformBatchUpdateAction(JournalEntryStatus newStatusOperation, string successMessage)
        {
            BatchPostViewClass batchPostInfo;
            if (GetBatchPostViewClass(out batchPostInfo))
            {
                string errorMessage;
                foreach (BatchPostJournalItem item in batchPostInfo.BatchPostJournals)
                {
                    if (item.JournalSelected)
                    {
                        string message;
                        // On failure, the message returned by PerformJournalAction is shown on
                        // that row in place of the success text.
                        if (GeneralUtilities.PerformJournalAction(batchPostInfo.CachedController, batchPostInfo.CachedUserSession, item.JournalDefinitionName, newStatusOperation, out message))
                        {
                            item.BatchPostMessage = successMessage;
                            item.BatchPostSuccess = true;
                        }
                        else
                        {
                            item.BatchPostMessage = message;
                            item.BatchPostSuccess = false;
                        }
                    }
                    else
                    {
                        // Unchecked rows lose any message from an earlier batch run, so only this
                        // run's results are shown.
                        item.BatchPostMessage = null;
                        item.BatchPostSuccess = false;
                    }
                }

                // Called once after all actions, so the lookups in the second pass read statuses
                // that include this run's changes.
                ServiceUtilities.UpdateDirtyCachedEntriesStatus(batchPostInfo.CachedUserSession.GetService(), batchPostInfo.CachedController.SoltaRoCache, out errorMessage);

                foreach (BatchPostJournalItem item in batchPostInfo.BatchPostJournals)
                {
                    if (item.JournalSelected)
                    {
                        if (item.BatchPostSuccess)
                        {
                            // Lookup uses cube name and journal number. If nothing is found, the
                            // row keeps its previous status and timestamp.
                            var entryStatus = batchPostInfo.CachedController.SoltaRoCache.CachedEntryStatuses.GetEntryStatus(item.CubeName, item.JournalNumber);
                            if (entryStatus != null)
                            {
                                item.CurrentStatus = (JournalEntryStatus)entryStatus.StatusId;
                                item.JournalLastUpdatedBy = entryStatus.LastUpdatedBy;
                                // Short date and short time in the current culture, joined by a
                                // space.
                                item.JournalLastUpdated = entryStatus.LastUpdatedDate.ToShortDateString() + " " + entryStatus.LastUpdatedDate.ToShortTimeString();
                            }
                        }
                    }
                    else
                    {
                        item.BatchPostMessage = null;
                        item.BatchPostSuccess = false;
                    }
                }
            }
            else
            {
                // Appears after the error box that GetBatchPostViewClass has already shown.
                MessageBox.Show("Cannot update entries; no items available in batch.", MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// This class is in the DataGrid Checkbox column's HEADER to allow us to select header checkbox ToString() representation of "Selected" instead of "Namespace.Assembly.ClassName!"
    /// </summary>
    public class HeaderCheckBox : CheckBox
    {
        /// <summary>
        /// When this checkbox serves as a column header, the header row that the clipboard handler
        /// leaves untouched takes this text.
        /// </summary>
        public override string ToString()
        {
            return "Selected";
        }
    }
}
