/*
 * Exposes AuditJobExecutionCallerTypesEnum as a lookup row via EnumTable, filling Id, Name and
 * Description from the value. Two implicit operators convert between the enum and the row.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class AuditJobExecutionCallerType : EnumTable<AuditJobExecutionCallerTypesEnum>
    {
        public AuditJobExecutionCallerType(AuditJobExecutionCallerTypesEnum enumType) : base(enumType)
        {
        }

        public AuditJobExecutionCallerType()
        {
        }

        public static implicit operator AuditJobExecutionCallerType(AuditJobExecutionCallerTypesEnum enumType)
        {
            // Each conversion creates a new row object.
            return new AuditJobExecutionCallerType(enumType);
        }

        public static implicit operator AuditJobExecutionCallerTypesEnum(AuditJobExecutionCallerType type)
        {
            // Yields Id alone, and a null row throws.
            return type.Id;
        }
    }
}
