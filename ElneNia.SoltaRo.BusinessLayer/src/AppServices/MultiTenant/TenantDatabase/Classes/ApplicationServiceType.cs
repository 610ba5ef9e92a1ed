/*
 * Wraps ApplicationServiceTypesEnum as a lookup row through EnumTable, which fills Id, Name and
 * Description from the enum value. Implicit conversions run both ways, so an enum value can be
 * assigned where the row type is expected, and back.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class ApplicationServiceType : EnumTable<ApplicationServiceTypesEnum>
    {
        public ApplicationServiceType(ApplicationServiceTypesEnum enumType) : base(enumType)
        {
        }

        /// <summary>
        /// Leaves Id at the enum default and Name and Description null.
        /// </summary>
        public ApplicationServiceType()
        {
        }

        public static implicit operator ApplicationServiceType(ApplicationServiceTypesEnum enumType)
        {
            return new ApplicationServiceType(enumType);
        }

        public static implicit operator ApplicationServiceTypesEnum(ApplicationServiceType type)
        {
            // Reads Id, so converting a null row throws NullReferenceException.
            return type.Id;
        }
    }
}
