/*
 * Typed readers over XmlNode. Each Select overload runs an XPath query, takes the InnerText of the
 * first match and parses it. It falls back to the supplied default when no node matches or the
 * text does not parse. PrintXML parses a string into an XmlDocument and hands it to the document
 * overload, which writes it indented into memory and reads it back as a string.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ElneNia.Utils.Static
{
    public static class XmlExtensions
    {
        #region Selection

        /// <summary>
        /// true or false in any case is accepted first, then any integer, with non-zero meaning
        /// true: "1" gives true, "0" gives false, and "yes" gives the default.
        /// </summary>
        public static bool Select(this XmlNode node, string xpath, bool defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            if (bool.TryParse(strValue, out var objValue))
                return objValue;

            if (int.TryParse(strValue, out var intValue))
                return intValue != 0;

            return defaultValue;
        }

        public static int Select(this XmlNode node, string xpath, int defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            return !int.TryParse(strValue, out var objValue) ? defaultValue : objValue;
        }

        /// <summary>
        /// The numeric and date overloads parse with the current culture, so a value such as 1,5 is
        /// read differently on machines with different settings.
        /// </summary>
        public static decimal Select(this XmlNode node, string xpath, decimal defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            return !decimal.TryParse(strValue, out var objValue) ? defaultValue : objValue;
        }

        public static double Select(this XmlNode node, string xpath, double defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            return !double.TryParse(strValue, out var objValue) ? defaultValue : objValue;
        }

        public static float Select(this XmlNode node, string xpath, float defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            return !float.TryParse(strValue, out var objValue) ? defaultValue : objValue;
        }

        public static DateTime Select(this XmlNode node, string xpath, DateTime defaultValue)
        {
            var strValue = node.SelectSingleNode(xpath)?.InnerText;
            return !DateTime.TryParse(strValue, out var objValue) ? defaultValue : objValue;
        }

        /// <summary>
        /// Returns the node text even when it is empty; the default is used only when no node
        /// matches.
        /// </summary>
        public static string Select(this XmlNode node, string xpath, string defaultValue)
        {
            return node.SelectSingleNode(xpath)?.InnerText ?? defaultValue;
        }

        public static string PrintXML(string xml)
        {
            var doc = new XmlDocument();
            // Clearing XmlResolver stops LoadXml from resolving external resources; malformed
            // input throws an XmlException from LoadXml, which is not caught here.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return PrintXML(doc, xml);
        }

        /// <summary>
        /// Only an XmlException during writing is swallowed, in which case an empty string is
        /// returned; both streams are closed after the try block.
        /// </summary>
        public static string PrintXML(this XmlDocument document, string xml)
        {
            var strReturn = "";
            var stringWriter = new MemoryStream();
            var xmlTextWriter = new XmlTextWriter(stringWriter, Encoding.Unicode);

            try
            {
                xmlTextWriter.Formatting = Formatting.Indented;
                document.WriteContentTo(xmlTextWriter);
                xmlTextWriter.Flush();
                stringWriter.Flush();
                stringWriter.Rewind();

                strReturn = new StreamReader(stringWriter).ReadToEnd();
            }
            catch (XmlException)
            {
                // Ignore
            }

            stringWriter.Close();
            xmlTextWriter.Close();

            return strReturn;
        }

        #endregion
    }
}
