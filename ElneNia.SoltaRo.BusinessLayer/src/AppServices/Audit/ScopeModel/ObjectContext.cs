/*
 * Names the object an audit scope concerns. Its Category decides whether BaseAuditService writes
 * entries at all.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    public class ObjectContext:IObjectContext
    {
        public ObjectCategoryEnum Category { get; set; }
        public string ObjectType { get; set; }
        public string ObjectName { get; set; }
    }
}
