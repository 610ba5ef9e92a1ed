/*
 * A view model for a batch journal dialog. It holds one BatchPostJournalItem row per journal, and
 * a FormBatchPost form is bound to it as DataContext. ShowView opens the form as it is.
 * ShowViewAndExecuteActionOnAll first selects every row, then hands the form a status and a
 * success message, and only then shows the dialog. Each row raises change notifications for its
 * own properties and for the image properties derived from them, so bound icons refresh when a
 * status or result changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ElneNia.SoltaRo.AddIn.Data;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using ElneNia.SoltaRo.Client;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.AddIn.UI.BatchPost
{
    public class BatchPostViewClass : INotifyPropertyChanged
    {
        private const string MessageBoxTitle = "SoltaRo for Excel";

        internal Controller CachedController { get; set; }

        internal UserSession CachedUserSession { get; set; }

        public ObservableCollection<BatchPostJournalItem> BatchPostJournals { get; set; }

        /// <summary>
        /// Starts from true and ANDs each item's JournalSelected, so the items false and true give
        /// false. An empty collection gives true. The value is computed on every read, and no
        /// setter here raises a change for it, so bindings refresh only when RaisePropertyChanged
        /// is called with this name.
        /// </summary>
        public bool AllItemsSelected
        {
            get
            {
                return this.BatchPostJournals.Aggregate(true,
                    (current, batchPostJournalItem) => current && batchPostJournalItem.JournalSelected);
            }
        }

        /// <summary>
        /// Starts from false and ORs each item's flag, so any single selected item gives true. An
        /// empty collection gives false, even though AllItemsSelected is true in that case.
        /// </summary>
        public bool SomeItemsSelected
        {
            get
            {
                return this.BatchPostJournals.Aggregate(false,
                    (current, batchPostJournalItem) => current || batchPostJournalItem.JournalSelected);
            }
        }

        public string CurrentWorksheet { get; set; }

        /// <summary>
        /// The collection is created here so the two Aggregate properties never meet a null list on
        /// a new instance.
        /// </summary>
        public BatchPostViewClass()
        {
            this.BatchPostJournals = new ObservableCollection<BatchPostJournalItem>();
        }

        public void ShowView()
        {
            // ShowDialog blocks until the form closes, so any selection changes made in the dialog
            // are on the items when this returns.
            FormBatchPost batchPostForm = new FormBatchPost { DataContext = this };
            batchPostForm.ShowDialog();
        }

        public void ShowViewAndExecuteActionOnAll(JournalEntryStatus actionToPerform)
        {
            FormBatchPost batchPostForm = new FormBatchPost { DataContext = this };

            // Every row is selected first, so the action covers the whole list rather than
            // whatever was selected before.
            foreach (var batchPostJournalItem in this.BatchPostJournals)
                batchPostJournalItem.JournalSelected = true;

            // For example, Posted picks "Journal posted successfully!". Any status other than
            // Approved, Deleted, Posted or Saved falls through to the "updated" text.
            var successMessage = JournalEntryStatus.Approved == actionToPerform
                                     ? "Journal approved successfully!"
                                     : JournalEntryStatus.Deleted == actionToPerform
                                           ? "Journal deleted successfully!"
                                           : JournalEntryStatus.Posted == actionToPerform
                                                 ? "Journal posted successfully!"
                                                 : JournalEntryStatus.Saved == actionToPerform
                                                       ? "Journal saved successfully!"
                                                       : "Journal updated successfully!";

            // This call is made before ShowDialog, so the action starts while the form is not yet
            // displayed.
            batchPostForm.PerformBatchUpdateAction(actionToPerform, successMessage);

            batchPostForm.ShowDialog();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot turn the call into a null reference.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BatchPostJournalItem : INotifyPropertyChanged
    {
        private bool _journalSelected;
        private JournalEntryStatus _currentStatus;
        private string _batchPostMessage;
        private bool _batchPostSuccess;

        public bool JournalSelected
        {
            get { return this._journalSelected; }
            set
            {
                this._journalSelected = value;
                this.RaisePropertyChanged("JournalSelected");
            }
        }

        /// <summary>
        /// The setter also raises CurrentStatusImage because that path is derived from this value.
        /// </summary>
        public JournalEntryStatus CurrentStatus
        {
            get { return this._currentStatus; }
            set
            {
                this._currentStatus = value;
                this.RaisePropertyChanged("CurrentStatus");
                this.RaisePropertyChanged("CurrentStatusImage");
            }
        }

        /// <summary>
        /// Any status outside the four named ones reads as "Not Saved".
        /// </summary>
        public string CurrentStatusName
        {
            get
            {
                return JournalEntryStatus.Approved == CurrentStatus
                           ? "Approved"
                           : JournalEntryStatus.Deleted == CurrentStatus
                                 ? "Deleted"
                                 : JournalEntryStatus.Posted == CurrentStatus
                                       ? "Posted"
                                       : JournalEntryStatus.Saved == CurrentStatus
                                             ? "Saved"
                                             : "Not Saved";
            }
        }

        /// <summary>
        /// These are relative image paths. A null return means no icon for statuses outside the
        /// four named ones.
        /// </summary>
        public string CurrentStatusImage
        {
            get
            {
                return JournalEntryStatus.Approved == CurrentStatus
                           ? @"..\Images\Approve_Small_Enabled.png"
                           : JournalEntryStatus.Deleted == CurrentStatus
                                 ? @"..\Images\Delete_Small_Enabled.png"
                                 : JournalEntryStatus.Posted == CurrentStatus
                                       ? @"..\Images\Post_Small_Enabled.png"
                                       : JournalEntryStatus.Saved == CurrentStatus
                                             ? @"..\Images\Save_Small_Enabled.png"
                                             : null;
            }
        }

        public string CubeName { get; set; }

        public string JournalNumber { get; set; }

        public string JournalDefinitionName { get; set; }

        public string JournalDescription { get; set; }

        public string JournalLastUpdatedBy { get; set; }

        public string JournalLastUpdated { get; set; }

        /// <summary>
        /// BatchPostStatusImage depends on this flag, so it is raised here as well.
        /// </summary>
        public bool BatchPostSuccess
        {
            get { return this._batchPostSuccess; }
            set
            {
                this._batchPostSuccess = value;
                this.RaisePropertyChanged("BatchPostSuccess");
                this.RaisePropertyChanged("BatchPostStatusImage");
            }
        }

        /// <summary>
        /// BatchPostStatusImage depends on the message too, so whichever of the two is set last
        /// refreshes the icon.
        /// </summary>
        public string BatchPostMessage
        {
            get { return this._batchPostMessage; }
            set
            {
                this._batchPostMessage = value;
                this.RaisePropertyChanged("BatchPostMessage");
                this.RaisePropertyChanged("BatchPostStatusImage");
            }
        }

        /// <summary>
        /// The error icon shows only for a failed result that has a message. Success false with the
        /// message "x" gives Error.png. Success false with an empty message gives null, so an
        /// untouched row shows no icon.
        /// </summary>
        public string BatchPostStatusImage
        {
            get
            {
                if (!BatchPostSuccess && !string.IsNullOrEmpty(BatchPostMessage))
                    return @"..\Images\Error.png";

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
