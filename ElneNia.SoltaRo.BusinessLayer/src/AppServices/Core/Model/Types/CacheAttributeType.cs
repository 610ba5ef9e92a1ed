/*
 * Kinds of cached member attribute: alias, string or numeric; zero is unknown.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum CacheAttributeType
{
    MemberAttributeTypeUnknown = 0,
    MemberAttributeTypeAlias,
    MemberAttributeTypeString,
    MemberAttributeTypeNumeric
}
