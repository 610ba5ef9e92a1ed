/*
 * Kinds of member attribute; unlike CacheAttributeType, zero here is Alias, not unknown.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum MemberAttributeType
{
    Alias = 0,
    Numeric,
    String
}
