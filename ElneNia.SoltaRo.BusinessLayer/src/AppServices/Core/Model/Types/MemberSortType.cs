/*
 * Member sort order, passed together with a separate sortAscending flag; zero is None.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum MemberSortType
{
    None = 0,
    Alphabetical,
    MemberIndex,
    Hierarchical
}
