/*
 * A runtime guard for generic code, because a struct constraint still admits non-enum value types
 * such as int.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Exceptions
{
    internal static class ExceptionUtils
    {
        public static void ThrowIfNotAnEnum<TEnum>() where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum) throw new NotAnEnumException(typeof(TEnum));
        }
    }
}
