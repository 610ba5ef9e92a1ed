/*
 * A plain holder that pairs an object name and its parent object's name with an object type and an
 * action type; the constructor sets all four, and each stays publicly writable afterwards.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS
{
    public class RelationalServerMetadataAction
    {
        public string ObjectName { get; set; }
        public string ParentObjectName { get; set; }

        public RelationalServerObjectType ObjectType { get; set; }
        public RelationalServerActionType ActionType { get; set; }
        
        public RelationalServerMetadataAction(string objectName, string parentObjectName, 
            RelationalServerObjectType objectType, RelationalServerActionType actionType)
        {
            ObjectName = objectName;
            ParentObjectName = parentObjectName;
            ObjectType = objectType;
            ActionType = actionType;
        }
        
    }
}
