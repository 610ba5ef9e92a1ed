using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// How to sort a member list.
/// </summary>
public class SoltaRoMemberSortOptionDto
{
    public MemberSortType SortType { get; set; }

    public bool SortAscending { get; set; }
}
