/*
 * XmlWriter helpers that write an attribute only when a value is present, so a null string or an
 * empty nullable leaves the attribute out instead of writing an empty one.
 */
using System.Xml;

namespace ElneNia.Utils.Static
{
    public static class XmlSerializeUtils
    {
        #region Methods

        public static void WriteAttribute(this XmlWriter writer, string propertyName, string value)
        {
            if (value == null)
                return;

            writer.WriteAttributeString(propertyName, value);
        }

        public static void WriteAttribute(this XmlWriter writer, string propertyName, int? value)
        {
            if (!value.HasValue)
                return;

            writer.WriteAttributeString(propertyName, value.Value.ToString());
        }

        public static void WriteAttribute(this XmlWriter writer, string propertyName, bool? value)
        {
            if (!value.HasValue)
                return;

            // Boolean.ToString gives True or False, lowered here to true and false, the form XML
            // Schema booleans expect.
            writer.WriteAttributeString(propertyName, value.Value.ToString().ToLower());
        }

        #endregion
    }
}
