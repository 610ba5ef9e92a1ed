/*
 * Kinds of cached member: numeric, consolidated or string; zero is unknown.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum CacheMemberType
{
    MemberTypeUnknown = 0,
    MemberTypeNumeric,
    MemberTypeConsolidated,
    MemberTypeString
}
