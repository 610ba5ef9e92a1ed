/*
 * OLAP object kinds: public or private subsets and alias, text or numeric attributes.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum OLAPServerObjectType
{
    SubsetPublic = 0,
    SubsetPrivate,
    MemberAttributeAlias,
    MemberAttributeText,
    MemberAttributeNumeric
}
