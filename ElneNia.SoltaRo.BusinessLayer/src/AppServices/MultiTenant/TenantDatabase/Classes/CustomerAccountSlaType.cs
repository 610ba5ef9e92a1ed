/*
 * Builds CustomerAccountSlaType lookup rows from CustomerAccountSlaTypesEnum through EnumTable.
 * The implicit operators convert in both directions for assignments.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class CustomerAccountSlaType : EnumTable<CustomerAccountSlaTypesEnum>
    {
        public CustomerAccountSlaType(CustomerAccountSlaTypesEnum enumType) : base(enumType)
        {
        }

        /// <summary>
        /// Sets nothing; Id stays at the enum default.
        /// </summary>
        public CustomerAccountSlaType()
        {
        }

        public static implicit operator CustomerAccountSlaType(CustomerAccountSlaTypesEnum enumType)
        {
            return new CustomerAccountSlaType(enumType);
        }

        public static implicit operator CustomerAccountSlaTypesEnum(CustomerAccountSlaType type)
        {
            // Gives back Id only, and throws NullReferenceException for a null row.
            return type.Id;
        }
    }
}
