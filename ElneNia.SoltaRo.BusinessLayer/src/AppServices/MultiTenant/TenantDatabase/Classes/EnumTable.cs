/*
 * Serves as the base for lookup rows built from an enum value. The enum constructor copies the
 * value into Id, its ToString text into Name, and the result of GetEnumDescription into
 * Description. The parameterless constructor leaves all three unset.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public abstract class EnumTable<TEnum> : ILookupObject<TEnum> where TEnum : struct
    {
        public TEnum Id { get; set; }
        public string Name { get; set; }

        public string Description { get; set; }

        protected EnumTable()
        {
        }

        protected EnumTable(TEnum enumType)
        {
            // The struct constraint allows any value type, not only enums, and this check runs
            // before any property is set.
            ExceptionUtils.ThrowIfNotAnEnum<TEnum>();
            Id = enumType;
            // For a value with no named member, ToString gives its number, so 7 gives Name "7".
            Name = enumType.ToString() ?? string.Empty;
            Description = enumType.GetEnumDescription();
        }
    }
}
