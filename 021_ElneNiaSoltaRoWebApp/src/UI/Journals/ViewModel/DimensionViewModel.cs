using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// One dimension of a journal cube with the member the user has selected on it.
    /// </summary>
    public class DimensionViewModel {
        public DimensionViewModel(DimensionModel dimension) {
            Id = dimension.Id;
            Name = dimension.Name;
            CubeOrder = dimension.CubeOrder;
        }

        public string Id { get; }
        public string Name { get; }
        public int CubeOrder { get; }
        public string SelectedMember { get; set; }
    }
}
