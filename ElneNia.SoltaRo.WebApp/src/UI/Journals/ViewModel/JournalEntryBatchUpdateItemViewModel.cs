using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// One entry of a batch update as the batch result dialog lists it: the entry asked for, the
    /// entry number it got (when one was made) and the error when the update failed.
    /// </summary>
    public class JournalEntryBatchUpdateItemViewModel {
        public JournalEntryBatchUpdateItemViewModel(JournalEntryUpdateResultDto result) {
            OriginalEntryNumber = result.OriginalEntryNumber;
            NewEntryNumber = result.NewEntryDescriptor?.EntryNumber;
            ErrorMessage = result.UpdateResult ? string.Empty : result.UpdateErrorMessage;
        }

        public string OriginalEntryNumber { get; }
        public string NewEntryNumber { get; }
        public bool HasNewEntryNumber => !string.IsNullOrEmpty(NewEntryNumber);
        public string ErrorMessage { get; }
    }
}
