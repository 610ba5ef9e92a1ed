/*
 * Turns ApplicationSlaTypesEnum into a lookup row by way of EnumTable. The implicit operators let
 * an enum value and a row stand in for each other in assignments.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class ApplicationSlaType : EnumTable<ApplicationSlaTypesEnum>
    {
        public ApplicationSlaType(ApplicationSlaTypesEnum enumType) : base(enumType)
        {
        }

        /// <summary>
        /// Sets nothing, so Name and Description stay null.
        /// </summary>
        public ApplicationSlaType()
        {
        }

        public static implicit operator ApplicationSlaType(ApplicationSlaTypesEnum enumType)
        {
            return new ApplicationSlaType(enumType);
        }

        public static implicit operator ApplicationSlaTypesEnum(ApplicationSlaType type)
        {
            // Returns only Id; Name and Description are dropped, and a null row throws.
            return type.Id;
        }
    }
}
