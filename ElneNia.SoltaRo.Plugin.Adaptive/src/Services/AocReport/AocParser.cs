/*
 * Reads the report specification embedded in a workbook, and can strip it out again.
 * GetAdaptiveReportWithAspose finds the main spec through a document property that names a custom
 * XML part. It collects every other custom XML part as a possible design-sheet spec, unpacking
 * compressed payloads, and passes both to AdaptiveReport. RemoveAdaptiveSpecification deletes the
 * Adaptive* document properties and all custom XML parts, but keeps two per-sheet properties.
 * GetNameFromPossibleXml derives a label for a spec, which AdaptiveReport.DumpToFileSystem uses in
 * file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using System.Xml;
using Aspose.Cells;
using System.IO;
using System.IO.Compression;
using ElneNia.Utils.Static;
using static ElneNia.Utils.Static.Utility;
using static ElneNia.Utils.Static.XmlExtensions;
using System.Globalization;
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport;
#pragma warning disable IDE1006 // Naming Styles
public static class AocParser
{
    /// <summary>
    /// Throws when the property, the part or its XML is missing. Failures while building the report
    /// are rethrown wrapped, with the cause kept as the inner exception.
    /// </summary>
    public static AdaptiveReport GetAdaptiveReportWithAspose(Workbook wb, IStratumMapService stratumMapService,
        IRelativeStartDate relativeStartDateOptions = null)
    {
        if (!wb.CustomDocumentProperties.Contains("AdaptiveCustomXmlPartId"))
            throw new Exception("XLSXAI not supported");

        var customXmlPartName = wb.CustomDocumentProperties["AdaptiveCustomXmlPartId"].Value.ToString();
        // The property value is upper-cased with the invariant culture before it is compared with
        // part IDs, so a match depends on the part ID being stored in upper case.
        var specCustomXmlPart =
            wb.CustomXmlParts.FirstOrDefault(x => x.ID == customXmlPartName.ToUpper(CultureInfo.InvariantCulture));
        if (specCustomXmlPart == null)
            throw new Exception($"Missing CustomXmlPart '{customXmlPartName}'");

        // Decodes the raw part bytes to XML text, and an empty result means there is no spec to
        // parse.
        var specificationString = specCustomXmlPart.Data.GetCleanXmlFromUnknownEncodingByteArray();
        if (string.IsNullOrEmpty(specificationString))
            throw new Exception("Missing Adaptive Specification in custom xml part");

        // The checks above sit outside this try, so their messages reach the caller unwrapped.
        // Errors from here on arrive as one "Error parsing" exception.
        try
        {
            var possibleSheetSpecs = new List<string>();
            foreach (var xmlPart in wb.CustomXmlParts)
            {
                // Skips the main spec part. Every other part becomes a candidate sheet spec, and
                // AdaptiveReport later keeps only those whose Sheet Id is listed in the main spec.
                if (xmlPart.ID == customXmlPartName.ToUpper(CultureInfo.InvariantCulture)) continue;
                var possibleSheetSpec = ParseXmlPart(xmlPart.Data);
                if (!string.IsNullOrEmpty(possibleSheetSpec))
                {
                    possibleSheetSpecs.Add(possibleSheetSpec);
                }
            }

            return new AdaptiveReport(specificationString, possibleSheetSpecs, stratumMapService,
                relativeStartDateOptions);
        }
        catch (Exception ex)
        {
            throw new Exception("Error parsing Adaptive Specification", ex);
        }
    }

    public static void RemoveAdaptiveSpecification(Workbook wb)
    {
        // Names are collected first and removed in a second pass, because removing inside the
        // indexed loop would shift the remaining positions.
        var removeProps = new List<string>();
        for (var i = 0; i < wb.CustomDocumentProperties.Count; i++)
        {
            var propName = wb.CustomDocumentProperties[i].Name;
            // The prefix test is case-sensitive, and it also catches AdaptiveCustomXmlPartId, so
            // the spec's locator property is removed as well.
            if (propName.StartsWith("Adaptive"))
            {
                removeProps.Add(propName);
            }
        }

        removeProps.ForEach(x => wb.CustomDocumentProperties.Remove(x));
        // Removes every custom XML part in the workbook, not only the ones that hold specs.
        wb.CustomXmlParts.Clear();

        foreach (var sheet in wb.Worksheets)
        {
            // The design sheet name and suppression coordinate are saved before the sheet's
            // properties are cleared. They are re-added only when non-empty, and every other sheet
            // property is dropped.
            var designSheetName = sheet.CustomProperties["RW4AISHEETNAME"]?.Value;
            var suppressionCoord = sheet.CustomProperties["RW4AISUPPRESS"]?.Value;
            sheet.CustomProperties.Clear();
            if (!string.IsNullOrEmpty(designSheetName))
            {
                sheet.CustomProperties.Add("RW4AISHEETNAME", designSheetName);
            }

            if (!string.IsNullOrEmpty(suppressionCoord))
            {
                sheet.CustomProperties.Add("RW4AISUPPRESS", suppressionCoord);
            }
        }
    }

    /// <summary>
    /// Returns the part's XML text, or the decompressed inner document when the part wraps a
    /// compressed payload. Text without "xml" in its first ten characters is returned unchanged.
    /// </summary>
    private static string ParseXmlPart(byte[] xmlPartData)
    {
        var possibleXml = xmlPartData.GetCleanXmlFromUnknownEncodingByteArray();
        // new (Folio) design sheets used compression to fit within the Custom XML verbose storage restrictions
        if (possibleXml.Substring(0, 10).Contains("xml"))
        {
            var customDoc = new XmlDocument();
            customDoc.LoadXml(possibleXml);
            // Either element name marks a compressed payload, and CompressedFolio is checked
            // first. Without either, the part is returned as plain XML.
            var compressedXmlNode = customDoc.SelectSingleNode("//CompressedFolio") ??
                                    customDoc.SelectSingleNode("//AdaptiveCompressedXml");
            if (compressedXmlNode == null)
                return possibleXml;
            // The element text is base64-encoded gzip data. The decompressed bytes are read as
            // text with StreamReader's default UTF-8 and byte-order-mark detection.
            var bytes = Convert.FromBase64String(compressedXmlNode.InnerText);
            using (var gzipStream = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var sr = new StreamReader(gzipStream))
            {
                return sr.ReadToEnd();
            }
        }

        return possibleXml;
    }

    /// <summary>
    /// Returns "main" for the main document; otherwise the sheet name or id with invalid characters
    /// replaced; otherwise null. Non-XML text, input shorter than ten characters, null input and
    /// XML that fails to load all yield null through the catch.
    /// </summary>
    public static string GetNameFromPossibleXml(string sheetSpec)
    {
        try
        {
            // check if xml and not found {"isMain":true}
            if (!sheetSpec.Substring(0, 10).Contains("xml")) return null;
            var xml = new XmlDocument();
            xml.LoadXml(sheetSpec);
            // check if main doc
            if (xml.DocumentElement.Name == "document") return "main";
            // The name wins over the id. A sheet with Name="Summary" and Id="7" gives "Summary",
            // and one with only Id="7" gives "7".
            var sheetId = xml.DocumentElement.Select("//Sheet/@Id", "");
            var sheetName = xml.DocumentElement.Select("//Sheet/@Name", "");
            // try to get the sheet name
            if (!string.IsNullOrEmpty(sheetName)) return sheetName.ReplaceInvalidChars();
            if (!string.IsNullOrEmpty(sheetId)) return sheetId.ReplaceInvalidChars();
            return null;
        }
        catch
        {
            // Any failure during detection or loading yields null rather than an exception.
            return null;
        }
    }
}
#pragma warning restore IDE1006 // Naming Styles
