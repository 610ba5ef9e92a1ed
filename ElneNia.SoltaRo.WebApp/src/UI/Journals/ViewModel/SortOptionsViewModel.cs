/*
 * Holds the column a list is sorted by and the sort direction; Ascending starts false, so sorting
 * is descending until it is set.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    public class SortOptionsViewModel {
        #region Constructors
        public SortOptionsViewModel() { }
        #endregion Constructors

        #region Properties and Methods
        public string ColumnName { get; set; }
        public bool Ascending { get; set; } = false;
        #endregion Properties and Methods
    }
}
