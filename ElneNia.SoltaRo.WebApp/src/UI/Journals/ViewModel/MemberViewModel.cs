/*
 * Gives the journal UI one read-only view of a dimension member, whichever DTO it comes from. A
 * SoltaRoMemberDto is wrapped as it is. An IntercoMemberDto or SoltaRoFilterMemberDto is copied
 * into a new SoltaRoMemberDto that keeps only the name and display name, with level 0 and no
 * attributes.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    public class MemberViewModel {
        private readonly SoltaRoMemberDto _memberDto;

        public string Name { get => _memberDto.Name; }
        public string DisplayName { get => _memberDto.DisplayName; }


        public MemberViewModel(SoltaRoMemberDto memberDto) {
            _memberDto = memberDto;
        }

        /// <summary>
        /// A null IntercoMemberDto gives an empty Name and DisplayName.
        /// </summary>
        public MemberViewModel(IntercoMemberDto memberDto) {
            _memberDto = new SoltaRoMemberDto() {
                Name = memberDto?.Name ?? "",
                DisplayName = memberDto?.DisplayName ?? "",
                Level = 0,
                AttributeValues = new Dictionary<string, string>(0)
            };
        }

        public MemberViewModel(SoltaRoFilterMemberDto memberDto) {
            _memberDto = new SoltaRoMemberDto() {
                Name = memberDto.Name,
                DisplayName = memberDto.DisplayName,
                Level = 0,
                AttributeValues = new Dictionary<string, string>(0)
            };
        }

        /// <summary>
        /// Returns null for a missing attribute, which is always the case for members built from
        /// the two converted DTO types.
        /// </summary>
        public string GetAttributeValue(string attributeName) => _memberDto.AttributeValues.GetValueOrDefault(attributeName);
    }
}
