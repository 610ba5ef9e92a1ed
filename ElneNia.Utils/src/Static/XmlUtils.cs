/*
 * Helpers that turn raw XML bytes of unknown encoding into a string and pretty-print XML text. The
 * byte method tries two decodings and keeps the one whose start contains xml. PrintXML parses a
 * string and passes the document to its overload, which writes it indented as UTF-16 into memory
 * and reads it back.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace ElneNia.Utils.Static
{
    public static class XmlUtils
    {
        public static string GetCleanXmlFromUnknownEncodingByteArray(this byte[] byteArray)
        {
            // Interpret bytes in different encodings
            var ansiString = Encoding.Default.GetString(byteArray);
            var unicodeString = Encoding.Unicode.GetString(byteArray);

            // Determine which version of the string has been encoded correctly (contains the word "xml")
            var xmlString = ansiString;
            // UTF-16 wins only when the single-byte view lacks xml in its first 10 characters and
            // the UTF-16 view has it. UTF-16 bytes for <?xml, read byte by byte, put zero
            // characters between x, m and l, so the first test fails.
            if ((!ansiString.Substring(0, System.Math.Min(10, ansiString.Length)).Contains("xml"))
              && (unicodeString.Substring(0, System.Math.Min(10, unicodeString.Length)).Contains("xml")))
            {
                xmlString = unicodeString;
            }

            //Remove Byte Order Marks that confuse XmlDocument.LoadXML, but don't get removed automatically.
            xmlString = xmlString.Trim(new char[] { '\uFEFF', '\u200B' });

            return xmlString;
        }

        public static string PrintXML(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return PrintXML(doc);
        }

        public static string PrintXML(this XmlDocument document)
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
                // The writer left the stream at its end, so the stream is rewound before the
                // StreamReader reads the indented text.
                stringWriter.Position = 0;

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
    }
}
