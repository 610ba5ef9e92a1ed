using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// One dimension of a journal cube with the member the user has selected on it; its journal
    /// members are read from the journals service on first use.
    /// </summary>
    public class DimensionViewModel {
        private readonly Lazy<List<MemberViewModel>> _members;

        public DimensionViewModel(DimensionModel dimension, string cubeName, ISoltaRoDataService soltaRoDataService) {
            Id = dimension.Id;
            Name = dimension.Name;
            CubeOrder = dimension.CubeOrder;
            _members = new Lazy<List<MemberViewModel>>(() =>
                soltaRoDataService.GetCubeDimensionMembersForJournals(cubeName, dimension.Name).GetAwaiter().GetResult()
                    .Select(member => new MemberViewModel(member)).ToList());
        }

        public string Id { get; }
        public string Name { get; }
        public int CubeOrder { get; }
        public string SelectedMember { get; set; }
        public List<MemberViewModel> Members => _members.Value;
    }
}
