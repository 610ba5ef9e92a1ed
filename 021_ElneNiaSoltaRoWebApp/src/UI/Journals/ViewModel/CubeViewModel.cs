using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// A journal cube as the journal, report and elimination views show it: its dimensions split by
    /// journal entry role, each list in cube order, and the entry precision of its metadata.
    /// </summary>
    public class CubeViewModel {
        private readonly ISoltaRoDataService _soltaRoDataService;

        public CubeViewModel(CubeModel cube, ISoltaRoDataService soltaRoDataService) {
            _soltaRoDataService = soltaRoDataService;
            Id = cube.Id;
            Name = cube.Name;
            IsEnabled = cube.IsEnabled;
            IsICElimsEnabled = cube.IsICElimsEnabled;
            UserCanRead = cube.UserCanRead;
            Precision = cube.GetMetadata<CubeJEMetadata>().JEPrecision;
            var dimensions = cube.Dimensions.OrderBy(d => d.CubeOrder).ToList();
            SessionDimensions = ForType(dimensions, DimensionJournalEntryType.Session);
            HeaderDimensions = ForType(dimensions, DimensionJournalEntryType.Header);
            LineDimensions = ForType(dimensions, DimensionJournalEntryType.Line);
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsEnabled { get; }
        public bool IsICElimsEnabled { get; }
        public bool UserCanRead { get; }
        public int Precision { get; }
        public List<DimensionViewModel> SessionDimensions { get; }
        public List<DimensionViewModel> HeaderDimensions { get; }
        public List<DimensionViewModel> LineDimensions { get; }

        private static List<DimensionViewModel> ForType(List<DimensionModel> dimensions, DimensionJournalEntryType type) =>
            dimensions.Where(d => d.JEType == type).Select(d => new DimensionViewModel(d)).ToList();
    }
}
