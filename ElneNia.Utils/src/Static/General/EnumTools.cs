/*
 * Provides enum helpers: an attribute carrying a string value, a lookup of an enum value's
 * Description text, and a conversion of an enum type's values into a typed list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ElneNia.Utils.Static.General
{
    public class StringValueAttribute : System.Attribute
    {
        private readonly string _value;

        public StringValueAttribute(string value)
        {
            _value = value;
        }

        public string Value => _value;

    }

    public static class EnumStringifier
    {
        public static string GetEnumDescription(Enum enumValue)
        {
            var output = enumValue.ToString();

            // GetField finds no field for a value that is not a single named member, such as a
            // combined flags value or an unnamed number, because ToString then yields no field
            // name. The plain ToString text is returned in that case.
            var fi = enumValue.GetType().GetField(enumValue.ToString());

            if (fi == null)
                return output;

            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
                output = attributes[0].Description;

            return output;
        }

        public static List<T> EnumToList<T>()
        {
            Type enumType = typeof(T);

            // Can't use Enum type in the 'where' constraint so do a type check.
            if (enumType.BaseType != typeof(Enum))
                throw new ArgumentException("Invalid argument T must be an enum.");

            // Enum.GetValues returns the values sorted by their underlying number, and members
            // that share a number each appear in the list.
            var enumValArray = Enum.GetValues(enumType);

            List<T> enumValList = new List<T>(enumValArray.Length);

            // Must use 'Cast' due to 'Array' only implementing 'IEnumerable'
            enumValList.AddRange(enumValArray.Cast<T>());

            return enumValList;
        }


    }
}
