/*
 * Filter mode passed with memberFilterValue to GetOLAPDimensionMemberNames; zero is None.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum MemberFilterType
{
    None = 0,
    SoltaRoDefault,
    Subset,
    Expression
}
