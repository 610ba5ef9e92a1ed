/*
 * Reflection lookups on an enum value's named member: its Display attribute name, the FriendlyName
 * or Icon of its EnumDescriptorAttribute, or its int value. Each lookup finds the member whose
 * name equals the value's ToString text and falls back to that text when the member or attribute
 * is absent.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ElneNia.Utils.Static
{
    public static class EnumUtils
    {
        public static string GetDisplayName(this Enum value)
        {
            var type = value.GetType();
            var members = type.GetMember(value.ToString());

            // Flag combinations and undefined numbers print as text that names no member, such as
            // 3 or A, B, so they fall back to ToString.
            if (members.Length == 0)
            {
                return value.ToString();
            }

            var attributesList = members[0].GetCustomAttributes(typeof(DisplayAttribute), false);

            if (attributesList.Length == 0)
            {
                return value.ToString();
            }

            return ((DisplayAttribute)attributesList[0]).GetName();
        }

        public static int EnumToInt<TValue>(this TValue value)
            where TValue : Enum
        {
            // Boxing and then unboxing converts without a constraint on int; an enum whose
            // underlying type is not int makes the unbox throw InvalidCastException.
            return (int)(object)value;
        }

        public static string GetFriendlyName(this Enum value)
        {
            // Get the EnumDescriptor attribute value for the enum value
            var type = value.GetType();
            var members = type.GetMember(value.ToString());
            // Like GetDisplayName, a value with no named member falls back to ToString.
            if (members.Length == 0)
            {
                return value.ToString();
            }
            var attributesList = members[0].GetCustomAttributes(typeof(EnumDescriptorAttribute), false);
            return attributesList.Length == 0
                ? value.ToString()
                : ((EnumDescriptorAttribute)attributesList[0]).FriendlyName;

        }

        public static string GetIcon(this Enum value)
        {
            // Get the EnumDescriptor attribute value for the enum value
            var type = value.GetType();
            var members = type.GetMember(value.ToString());
            if (members.Length == 0)
            {
                // With no descriptor, the enum's name is returned in place of an icon.
                return value.ToString();
            }
            var attributesList = members[0].GetCustomAttributes(typeof(EnumDescriptorAttribute), false);
            return attributesList.Length == 0
                ? value.ToString()
                : ((EnumDescriptorAttribute)attributesList[0]).Icon;
        }
    }
}
