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
            Groups = cube.Groups.Where(g => g.IsEnabled).OrderBy(g => g.DisplayOrder)
                .Select(g => new JournalsSummaryView.GroupViewModel(g)).ToList();
            _filterDimensions = dimensions.Where(d => d.GetMetadata<DimensionJEMetadata>().CanFilter).ToList();
        }

        private readonly List<DimensionModel> _filterDimensions;

        public string Id { get; }
        public string Name { get; }
        public bool IsEnabled { get; }
        public bool IsICElimsEnabled { get; }
        public bool UserCanRead { get; }
        public int Precision { get; }
        public List<DimensionViewModel> SessionDimensions { get; }
        public List<DimensionViewModel> HeaderDimensions { get; }
        public List<DimensionViewModel> LineDimensions { get; }
        public List<JournalsSummaryView.GroupViewModel> Groups { get; }

        /// <summary>
        /// The dimensions the journal settings mark as filterable, each with the members its stored
        /// journals use, read from the journals service; a fresh list with no selections on every read.
        /// </summary>
        public List<DimensionFilterViewModel> FilterDimensions =>
            _filterDimensions.Select(d => new DimensionFilterViewModel(d.Name,
                _soltaRoDataService.GetCubeDimensionMembersForFilters(Name, d.Name).GetAwaiter().GetResult()
                    .Select(m => new MemberViewModel(m)).ToList())).ToList();

        private List<DimensionViewModel> ForType(List<DimensionModel> dimensions, DimensionJournalEntryType type) =>
            dimensions.Where(d => d.JEType == type).Select(d => new DimensionViewModel(d, Name, _soltaRoDataService)).ToList();
    }
}
