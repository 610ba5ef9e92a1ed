using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// A filterable dimension of a journal cube: its members and the one the user filters on
    /// (empty for no filter).
    /// </summary>
    public class DimensionFilterViewModel {
        public DimensionFilterViewModel(string name, List<MemberViewModel> members) {
            Name = name;
            Members = members;
        }

        public string Name { get; }
        public List<MemberViewModel> Members { get; }
        public string SelectedMember { get; set; } = string.Empty;
    }
}
