/*
 * Represents CustomerUserLicenseTypesEnum as an EnumTable lookup row with Id, Name and Description
 * taken from the value. Implicit conversions go from enum to a new row and from a row to its Id.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class CustomerUserLicenseType : EnumTable<CustomerUserLicenseTypesEnum>
    {
        public CustomerUserLicenseType(CustomerUserLicenseTypesEnum enumType) : base(enumType)
        {
        }

        /// <summary>
        /// Leaves all inherited fields at their defaults.
        /// </summary>
        public CustomerUserLicenseType()
        {
        }

        public static implicit operator CustomerUserLicenseType(CustomerUserLicenseTypesEnum enumType)
        {
            return new CustomerUserLicenseType(enumType);
        }

        public static implicit operator CustomerUserLicenseTypesEnum(CustomerUserLicenseType type)
        {
            // A null row throws here, since Id is read directly.
            return type.Id;
        }
    }
}
