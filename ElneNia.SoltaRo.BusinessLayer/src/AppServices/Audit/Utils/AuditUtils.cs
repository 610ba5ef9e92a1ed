/*
 * Turns an enum value into the text stored in audit entries, preferring an EnumMemberAttribute
 * value.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.Utils;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Utils
{
    public static class AuditUtils
    {
        /// <summary>
        /// Get Enum Member value from EnumMemberAttribute
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetEnumMemberAttrValue(this Enum value)
        {
            Type enumType = value.GetType();
            string name = Enum.GetName(enumType, value);
            string fallback = value.ToString();

            // Some values have no named member, such as a number cast to the enum. These, and
            // members without the attribute, fall back to ToString. A null value throws at
            // GetType.
            return name == null
                    ? fallback
                    : enumType.GetField(name)?.GetCustomAttributes(false).OfType<EnumMemberAttribute>().FirstOrDefault()?.Value ?? fallback;
        }
    }
}
