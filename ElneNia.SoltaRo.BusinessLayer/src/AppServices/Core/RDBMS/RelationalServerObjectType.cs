/*
 * Relational object kinds; it has a single member, JournalsSuffix, with value zero.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;

public enum RelationalServerObjectType
{
    JournalsSuffix = 0,
}
