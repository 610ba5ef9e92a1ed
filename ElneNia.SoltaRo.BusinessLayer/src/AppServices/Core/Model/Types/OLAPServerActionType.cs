/*
 * Action kinds for OLAP server metadata changes: add, delete or reset; zero is Add.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum OLAPServerActionType
{
    Add = 0,
    Delete,
    Reset
}
