/*
 * Carries one action on an OLAP server object as four settable values: object name, parent name,
 * object type and action type.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP;

public class OLAPServerMetadataAction
{
	public string? ObjectName { get; set; }
	public string? ParentObjectName { get; set; }
	public OLAPServerObjectType ObjectType { get; set; }
	public OLAPServerActionType ActionType { get; set; }
}
