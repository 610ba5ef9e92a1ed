/*
 * Reflection and EF Core model helpers for enums. One reads a member's DescriptionAttribute text.
 * The other seeds one entity row per enum value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Exceptions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public static class EFEnumExtensions
    {
        public static string? GetEnumDescription<TEnum>(this TEnum item)
        {
            // The field is looked up by the value's ToString() name. A value that is not a single
            // named member has no matching field, so the method returns null.
            var type = item?.GetType();
            var fi = type?.GetField(item?.ToString() ?? string.Empty);

            return fi?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault()?.Description;
        }

        public static void SeedEnumValues<T, TEnum>(this ModelBuilder mb, Func<TEnum, T> converter) where T : class
        {
            // Every value of TEnum goes through the converter, and each resulting entity is
            // registered with HasData. An enum with three members therefore seeds three rows of T.
            // Enum.GetValues throws ArgumentException if TEnum is not an enum.
            Enum.GetValues(typeof(TEnum)).Cast<object>().Select(value => converter((TEnum) value)).ToList()
                .ForEach(instance => mb.Entity<T>().HasData(instance));
        }
    }
}
