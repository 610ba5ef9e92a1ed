/*
 * Action kinds for relational server metadata changes: add or delete; zero is Add.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;

public enum RelationalServerActionType
{
    Add = 0,
    Delete
}
