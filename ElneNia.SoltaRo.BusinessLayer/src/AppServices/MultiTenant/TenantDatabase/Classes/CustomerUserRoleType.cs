/*
 * Makes CustomerUserRoleTypesEnum usable as a lookup row through EnumTable. It supplies implicit
 * conversions from the enum to a new row and from a row back to its Id.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class CustomerUserRoleType : EnumTable<CustomerUserRoleTypesEnum>
    {
        public CustomerUserRoleType(CustomerUserRoleTypesEnum enumType) : base(enumType)
        {
        }

        /// <summary>
        /// No fields are set; Name and Description stay null.
        /// </summary>
        public CustomerUserRoleType()
        {
        }

        public static implicit operator CustomerUserRoleType(CustomerUserRoleTypesEnum enumType)
        {
            return new CustomerUserRoleType(enumType);
        }

        public static implicit operator CustomerUserRoleTypesEnum(CustomerUserRoleType type)
        {
            // Drops Name and Description; a null row throws.
            return type.Id;
        }
    }
}
