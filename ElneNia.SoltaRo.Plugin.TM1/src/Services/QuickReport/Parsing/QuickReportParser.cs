/*
 * Reads quick report definitions out of an Aspose workbook by combining three sources. The first
 * is the prefixed workbook names that mark each report's host, row, column and slicer cells. The
 * second is a sheet-level JSON property that maps report ids to that sheet. The third is XML query
 * layouts, kept either on the sheet named by PA4ExcelSettingsSheetName or in the workbook's custom
 * document properties. GetQuickReportDefinitions loads the settings, walks the sheet's id mapping,
 * skips ids lacking a layout or host range, builds axis and data ranges, then refills axis tuples
 * from cell values and strips any sandbox hierarchy. CopyQuickReportSettingsToDocument copies the
 * settings sheet's properties into document properties, which the settings lookup falls back to
 * when that sheet is absent.
 */
using Aspose.Cells;
using Aspose.Cells.Properties;
using Range = Aspose.Cells.Range;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing
{
    /// <summary>
    /// Keeps no per-workbook state, only the logger, so one instance can parse any number of
    /// workbooks.
    /// </summary>
    public class QuickReportParser
    {
        public QuickReportParser(ILogger logger)
        {
            _logger = logger;
        }

        public bool HasQuickReports(Workbook workbook)
        {
            // True when at least one name in the workbook, of any scope and on any sheet, starts
            // with QuickReportRangeNamePrefix.
            return GetAllQuickReportNamedRanges(workbook)?.Count > 0;
        }

        public void CopyQuickReportSettingsToDocument(Workbook workbook)
        {
            // Does nothing when the workbook has no sheet named PA4ExcelSettingsSheetName or that
            // sheet has no custom properties.
            var worksheet = GetCognosCacheSheet(workbook);
            if (worksheet?.CustomProperties != null)
            {
                foreach (var prop in worksheet.CustomProperties.ToList())
                {
                    // A document property with the same name is overwritten, otherwise one is
                    // added, so repeated calls leave one property per name holding the sheet's
                    // current value.
                    if (workbook.CustomDocumentProperties.Contains(prop.Name))
                    {
                        workbook.CustomDocumentProperties[prop.Name].Value = prop.Value;
                    }
                    else
                    {
                        workbook.CustomDocumentProperties.Add(prop.Name, prop.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all "quick report" named ranges in the spreadsheet.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <returns>All named ranges that relate to a quick report in the spreadsheet.</returns>
        public List<Name> GetAllQuickReportNamedRanges(Workbook workbook)
        {
            // The match is a case-sensitive StartsWith on the name text and ignores scope, so
            // workbook-scoped names and sheet-scoped names from every sheet are all returned.
            return workbook.Worksheets.Names
                .Where(n => n.Text.StartsWith(QuickReportRangeNamePrefix))
                .ToList();
        }

        /// <summary>
        /// Get a list of "quick report" named ranges, which exist on the specified worksheet.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <param name="worksheetName">The worksheet to retrieve quick report named ranges from.</param>
        /// <returns>All named ranges that relate to a quick report in the on the specified worksheet.</returns>
        public List<Name> GetWorksheetQuickReportNamedRanges(Workbook workbook, string worksheetName)
        {
            List<Name> quickReportRanges = GetAllQuickReportNamedRanges(workbook);

            // An unknown sheet yields -1 here, which makes the sheet filter below look for
            // SheetIndex 0 and so pick up the workbook-scoped names.
            int worksheetIndex = GetWorksheet(workbook, worksheetName)?.Index ?? -1;
            // SheetIndex 0 marks a workbook-scoped name, while a sheet-scoped name carries its
            // sheet's zero-based Index plus one, hence the +1 in the next filter.
            List<Name> workbookScopedQuickReportRanges = quickReportRanges
                .Where(n => n.SheetIndex.Equals(0))
                .ToList();

            List<Name> worksheetQuickReportRanges =
                quickReportRanges.Where(n => n.SheetIndex.Equals(worksheetIndex + 1))
                    .ToList();

            // A sheet-scoped name shadows a workbook-scoped name with the same text. Example:
            // sheet scope has A and B, workbook scope has B and C, and the result is A, the
            // sheet's B, then C. For an unknown sheet both lists are the same, so nothing is
            // appended.
            List<string> worksheetScopedNames = worksheetQuickReportRanges.Select(n => n.Text).ToList();
            worksheetQuickReportRanges
                .AddRange(workbookScopedQuickReportRanges.Where(n => !worksheetScopedNames.Contains(n.Text))
                    .ToList());

            return worksheetQuickReportRanges;
        }

        /// <summary>
        /// Gets a list of all the quick reports in the spreadsheet workbook, from the cached settings.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <returns>A list of all quick report definitions in the spreadsheet.</returns>
        public List<QuickReportDefinition> GetQuickReportDefinitions(Workbook workbook)
        {
            List<QuickReportDefinition> returnValue = new List<QuickReportDefinition>();

            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                // Per-sheet results are concatenated in worksheet order, and each sheet's block
                // keeps its own descending sort, with no sort across sheets.
                returnValue.AddRange(GetQuickReportDefinitions(workbook, worksheet.Name));
            }

            return returnValue;
        }

        /// <summary>
        /// Gets a list of all the quick reports in the spreadsheet workbook ffor the specified worksheet, from the cached settings.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <param name="worksheetName">The worksheet to retrieve quick report definitions from.</param>
        /// <returns>A list of all quick report definitions on the specified worksheet.</returns>
        public List<QuickReportDefinition> GetQuickReportDefinitions(Workbook workbook, string worksheetName)
        {
            List<QuickReportDefinition> returnValue = new List<QuickReportDefinition>();

            // Loading the settings throws KeyNotFoundException when some cache properties exist
            // but the version or layout XML is missing, and XmlException when the XML is
            // malformed, so a sheet with partial settings fails rather than giving an empty list.
            if (GetQuickReportWorkbookSettings(workbook) != null)
            {
                // Keys are quick report ids from the sheet's mapping property, and every mapping's
                // ActualSheet is set to worksheetName, so all named-range lookups below target
                // this sheet.
                Dictionary<string, QuickReportSheetMapping> mapping = GetQuickReportSheetMappings(workbook, worksheetName);
                QuickReportWorkbookSettings quickReportSettings = GetQuickReportWorkbookSettings(workbook);
                foreach (KeyValuePair<string, QuickReportSheetMapping> keyValue in mapping)
                {
                    List<Name> namedRanges = GetWorksheetQuickReportNamedRanges(workbook, keyValue.Value.ActualSheet);
                    // Ids are matched to the parsed layouts by exact, case-sensitive string
                    // equality, and the first match wins.
                    QuickReportQueryLayout querySettings = quickReportSettings.QueryLayouts.FirstOrDefault(q => q.Id == keyValue.Key);
                    if (querySettings == null)
                    {
                        _logger.LogWarning($"The quick report id '{keyValue.Key}' did not have query settings associated with it and will be ignored.");
                        continue;
                    }

                    // The host name, prefix plus id plus the host suffix, carries the server and
                    // cube; without it there is nothing to fill those fields with, so the id is
                    // skipped like a missing layout.
                    QuickReportDataSource dataSource = GetQuickReportDataSource(namedRanges, keyValue.Key);
                    if (dataSource == null)
                    {
                        _logger.LogWarning($"The quick report id '{keyValue.Key}' did not have a host range associated with it and will be ignored.");
                        continue;
                    }

                    // Axis ranges come back null when their prefix plus id plus suffix name is
                    // absent, whereas DataRange relies on both the row and the column names being
                    // present.
                    var quickReport = new Model.QuickReportDefinition
                    {
                        Id = keyValue.Key,
                        Worksheet = keyValue.Value.ActualSheet,
                        Server = dataSource.Cube.Server,
                        Cube = dataSource.Cube.Name,
                        ColumnAxis = new QuickReportAxisDefinition(querySettings.ColumnAxis,
                            GetQuickReportAxisRange(keyValue.Key, namedRanges, QuickReportColumnRangeNameSuffix)),
                        RowAxis = new QuickReportAxisDefinition(querySettings.RowAxis,
                            GetQuickReportAxisRange(keyValue.Key, namedRanges, QuickReportRowRangeNameSuffix)),
                        SlicerAxis = new QuickReportAxisDefinition(querySettings.SlicerAxis,
                            GetQuickReportAxisRange(keyValue.Key, namedRanges, QuickReportSlicerRangeNameSuffix)),
                        DataRange = GetQuickReportDataRange(workbook, keyValue.Value.ActualSheet, keyValue.Key),
                        UseServerFormatting = querySettings.UseFormats
                    };

                    // Only names for this id whose RefersTo sheet part ends with worksheetName are
                    // passed on. Example: ='Sheet 1'!$A$1 splits to ='Sheet 1', trimming the
                    // trailing quote gives ='Sheet 1, and that ends with Sheet 1.
                    UpdateQuickReportTuplesFromRanges(workbook, quickReport, namedRanges
                        .Where(range =>
                            range.Text.StartsWith(QuickReportRangeNamePrefix +
                                                  keyValue.Key) && range.RefersTo.Split('!')[0].TrimEnd('\'').EndsWith(worksheetName))
                        .ToList());

                    returnValue.Add(quickReport);
                }
            }

            // Reports are ordered bottom-most first, then right-most first within the same start
            // row; DataRange is never null here because GetQuickReportDataRange returns a new
            // object or throws.
            return returnValue.OrderByDescending(qr => qr.DataRange.StartRow).ThenByDescending(qr=>qr.DataRange.StartColumn).ToList();
        }

        /// <summary>
        /// Gets the "Cognos_Office_Connection_Cache" worksheet from the workbook.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <returns>The "Cognos_Office_Connection_Cache" worksheet object.</returns>
        private Worksheet GetCognosCacheSheet(Workbook workbook)
        {
            return GetWorksheet(workbook, PA4ExcelSettingsSheetName);
        }

        private CognosCacheProperties GetCognosCacheProperties(Workbook workbook)
        {
            // The settings sheet wins whenever it exists; the workbook's document properties are
            // consulted only when the sheet is absent, not when the sheet merely lacks the
            // settings.
            var customProperties = GetCognosCacheCustomPropertiesFromSheet(workbook) ?? GetAllCustomPropertiesFromWorkbook(workbook);
            // Any one of the QuickReportDocumentSettings keys is enough to return a properties
            // object, with the rest left null for callers to check. Example: only COR_MapSheets
            // present gives an object whose three fields are all null.
            int foundPropertiesCount = customProperties != null
                ? customProperties
                    .Where(prop => QuickReportDocumentSettings.Contains(prop.Key))
                    .Count()
                : 0;

            if (customProperties != null && foundPropertiesCount > 0)
            {
                return new CognosCacheProperties
                {
                    PAfESettingsVersion = customProperties.ContainsKey(PA4ExcelStyleVersionSettingId)
                        ? customProperties[PA4ExcelStyleVersionSettingId]
                        : null,
                    QuickReportsQueryLayoutXml = customProperties.ContainsKey(PA4ExcelLastTupleSetMappingsSettingId)
                        ? customProperties[PA4ExcelLastTupleSetMappingsSettingId]
                        : null,
                    QuickReportsQueryAnnotationsJson =
                        customProperties.ContainsKey(PA4ExcelLastTupleSetMapAnnotationSettingId)
                            ? customProperties[PA4ExcelLastTupleSetMapAnnotationSettingId]
                            : null
                };
            }

            return null;
        }

        private Dictionary<string, string> GetCognosCacheCustomPropertiesFromSheet(Workbook workbook)
        {
            Worksheet worksheet = GetCognosCacheSheet(workbook);
            // ToDictionary throws ArgumentException if two sheet properties share a name; a
            // missing sheet gives null, which triggers the workbook fallback.
            return worksheet?.CustomProperties?.Select(prop => prop)
                .ToDictionary(prop => prop.Name, prop => prop.Value);
        }

        private Dictionary<string, string> GetAllCustomPropertiesFromWorkbook(Workbook workbook)
        {
            // Returns null only when the collection is null; a later property with an already seen
            // name overwrites the earlier one, and values come from the property's ToString rather
            // than Value.
            Dictionary<string, string> retval = null;
            var props = workbook.CustomDocumentProperties;
            if (props != null)
            {
                retval = new Dictionary<string, string>(props.Count);
                for (int i = 0; i < props.Count; i++)
                {
                    var property = props[i];
                    if (!retval.ContainsKey(property.Name))
                    {
                        retval.Add(property.Name, property.ToString());
                    }
                    else
                    {
                        retval[property.Name] = property.ToString();
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the quick report settings stored in the workbook.
        /// </summary>
        /// <param name="workbook">An Aspose spreadsheet workbook object.</param>
        /// <returns>The quick report settings of the workbook.</returns>
        private QuickReportWorkbookSettings GetQuickReportWorkbookSettings(Workbook workbook)
        {
            // This default object is returned untouched when no cache properties are found;
            // otherwise both members are filled, and either one can throw KeyNotFoundException.
            QuickReportWorkbookSettings quickReportSettings = new QuickReportWorkbookSettings();

            var props = GetCognosCacheProperties(workbook);
            if (props != null)
            {
                quickReportSettings = new QuickReportWorkbookSettings
                {
                    SettingsVersion = GetQuickReportStorageFormat(props),
                    QueryLayouts = GetQuickReportQueryStructures(props)
                };
            }

            return quickReportSettings;
        }

        /// <summary>
        /// Gets the quick report version setting stored in the "Cognos_Office_Connection_Cache" worksheet.
        /// </summary>
        /// <param name="properties">Cognos Cache wookbook custom properties.</param>
        /// <returns>The version of quick report settings state used by the spreadsheet.</returns>
        private string GetQuickReportStorageFormat(CognosCacheProperties properties)
        {
            // A missing version is an error rather than a default, so it aborts
            // GetQuickReportDefinitions for the sheet being read.
            if (properties?.PAfESettingsVersion == null)
            {
                throw new KeyNotFoundException($"Could not find the '{PA4ExcelStyleVersionSettingId}' setting.");
            }

            return properties.PAfESettingsVersion;
        }

        /// <summary>
        /// Gets the quick report tuple setting stored in the "Cognos_Office_Connection_Cache" worksheet.
        /// </summary>
        /// <param name="properties">Cognos Cache wookbook custom properties.</param>
        /// <returns>A list of "query structure" settings, one per PA4Excel Quick Report.</returns>
        private List<QuickReportQueryLayout> GetQuickReportQueryStructures(CognosCacheProperties properties)
        {
            // Like the version, a missing layout XML throws rather than yielding no layouts.
            if (properties?.QuickReportsQueryLayoutXml == null)
            {
                throw new KeyNotFoundException($"Could not find the '{PA4ExcelLastTupleSetMappingsSettingId}' setting.");
            }

            XmlDocument xmlDocument = new XmlDocument();
            // LoadXml throws XmlException on malformed text, and that exception reaches the caller
            // of GetQuickReportDefinitions.
            xmlDocument.LoadXml(properties.QuickReportsQueryLayoutXml);

            // The XPath is relative to the root element, so each Class node found at
            // root/Field/Collection/Element/Class becomes one QuickReportQueryLayout, in document
            // order; no match gives an empty list.
            var quickReportQueryStructures = xmlDocument.DocumentElement?.SelectNodes("Field/Collection/Element/Class")
                ?.OfType<XmlNode>().Select(x => new QuickReportQueryLayout(x))
                .ToList();

            return quickReportQueryStructures ?? new List<QuickReportQueryLayout>();
        }

        private Dictionary<string, QuickReportSheetMapping> GetQuickReportSheetMappings(Workbook workbook,
            string worksheetName)
        {
            Dictionary<string, QuickReportSheetMapping> returnDictionary =
                new Dictionary<string, QuickReportSheetMapping>();

            // The id mapping lives in a custom property on the requested sheet itself, matched by
            // name case-insensitively; no such property means no reports for that sheet.
            var prop = GetWorksheetMappingProperty(workbook, worksheetName);

            if (prop != null)
            {
                // The value is a JSON object keyed by quick report id; a JSON null yields no
                // mappings, and malformed JSON makes JsonConvert throw.
                var mappings = JsonConvert.DeserializeObject<Dictionary<string, QuickReportSheetMapping>>(prop.Value);
                if (mappings != null)
                {
                    foreach (var m in mappings)
                    {
                        // ActualSheet is overwritten with the requested name whatever the JSON
                        // held, so later lookups use the sheet the property was read from.
                        m.Value.ActualSheet = worksheetName;
                        returnDictionary.Add(m.Key, m.Value);
                    }
                }
            }
            return returnDictionary;
        }

        private Worksheet GetWorksheet(Workbook workbook, string worksheetName)
        {
            // Both names are trimmed and then compared case-sensitively, so " Sheet1 " finds
            // Sheet1; the first match is returned, and a null worksheetName throws
            // NullReferenceException.
            return workbook.Worksheets.FirstOrDefault(x => x.Name.Trim() == worksheetName.Trim());
        }

        private CustomProperty GetWorksheetMappingProperty(Workbook workbook, string worksheetName)
        {
            Worksheet worksheet = GetWorksheet(workbook, worksheetName);
            // Properties with a null name are passed over instead of causing a
            // NullReferenceException in Equals.
            return worksheet?.CustomProperties?.FirstOrDefault(prop => prop.Name != null && prop.Name.Equals(PA4ExcelMapSheetsSettingId, StringComparison.InvariantCultureIgnoreCase));
        }

        private QuickReportDataSource GetQuickReportDataSource(List<Name> namedRanges, string quickReportId)
        {
            // Exact match on prefix plus id plus the host suffix, so names for other ids or axes
            // are ignored.
            Name hostNamedRange = namedRanges.FirstOrDefault(range =>
                range.Text == QuickReportRangeNamePrefix + quickReportId + QuickReportHostRangeNameSuffix);

            if (hostNamedRange == null)
            {
                return null;
            }

            // RefersTo holds a formula string literal, so the first two characters, = and the
            // opening quote, and the closing quote are cut off, then doubled quotes are collapsed.
            // Example: ="{""a"":1}" becomes {""a"":1} and then {"a":1}. A RefersTo shorter than
            // three characters makes Substring throw.
            return JsonConvert.DeserializeObject<QuickReportDataSource>(hostNamedRange.RefersTo.Substring(2,
                    hostNamedRange.RefersTo.Length - 3)
                .Replace("\"\"", "\""));
        }

        private void UpdateQuickReportTuplesFromRanges(Workbook workbook,
            QuickReportDefinition quickReportDefinition, List<Name> namedRanges)
        {
            //Slicer Named Range and Tuple Update.
            Name slicerNamedRange = namedRanges.FirstOrDefault(range => range.Text.EndsWith(QuickReportSlicerRangeNameSuffix));
            // A single-cell slicer returns a scalar. A multi-cell slicer is read from its first
            // column only, one member per row.
            Range slicerRange = workbook.Worksheets.GetRangeByName(slicerNamedRange?.FullText);

            // The slicer axis is not cleared first, unlike the row and column axes, so this tuple
            // is appended after any tuples the axis already holds.
            QuickReportTuple slicerTuple = new QuickReportTuple();

            // Each member gets the same text for both constructor arguments; an empty single cell
            // yields a member whose text is null.
            if (!(slicerRange.Value is object[,]))
            {
                string slicerIfOneCell = slicerRange.Value?.ToString();
                slicerTuple.Members.Add(new QuickReportTupleMember(slicerIfOneCell, slicerIfOneCell));
            }
            else
            {
                object[,] slicerTupleRef = (object[,])slicerRange.Value;
                // Only column 0 of each row is read, and every such cell must hold a value because
                // ToString is called on it without a null check.
                for (int row = 0; row < slicerRange.RowCount; row++)
                {
                    string member = slicerTupleRef[row, 0].ToString();
                    slicerTuple.Members.Add(new QuickReportTupleMember(member, member));
                }
            }

            quickReportDefinition.SlicerAxis.Tuples.Add(slicerTuple);
            // Sandbox removal indexes tuple members by hierarchy position, so the slicer tuple
            // needs a member at the sandbox hierarchy's index.
            RemoveSandboxReferences(quickReportDefinition.SlicerAxis);

            //Row Named Range And Display Update.
            Name rowNamedRange = namedRanges.FirstOrDefault(range => range.Text.EndsWith(QuickReportRowRangeNameSuffix));
            // Row values are not transposed, so each sheet row becomes one tuple whose members run
            // across its columns; this lookup uses the name's Text, while the slicer used
            // FullText.
            UpdateQuickReportColumnOrRowTuplesFromRangeValues(quickReportDefinition.RowAxis, GetValuesFromSheetRange(workbook, rowNamedRange, false));

            //Column Named Range and Display Update.
            Name columnNamedRange = namedRanges.FirstOrDefault(range => range.Text.EndsWith(QuickReportColumnRangeNameSuffix));
            // Column values are transposed, so each sheet column becomes one tuple whose members
            // run down its rows. Example: a header 2 rows high and 3 columns wide yields 3 tuples
            // of 2 members.
            UpdateQuickReportColumnOrRowTuplesFromRangeValues(quickReportDefinition.ColumnAxis, GetValuesFromSheetRange(workbook, columnNamedRange, true));
        }

        /// <summary>
        /// A single-cell range returns a scalar Value, which is wrapped as a 1x1 array. A larger
        /// range returns object[,].
        /// </summary>
        private static object[,] GetValuesFromSheetRange(Range range, bool transpose = false)
        {
            // Wrapping lets callers index [row, col] whatever the range size; an empty single cell
            // becomes a 1x1 array holding null.
            object[,] values = range.Value as object[,] ?? new object[,] { { range.Value } };
            // Example: a 2-row by 3-column range becomes 3x2, with transposedValues[c, r] =
            // values[r, c]; a 1x1 array is unchanged.
            if (transpose)
            {
                var transposedValues = new object[values.GetLength(1), values.GetLength(0)];
                int tRow = 0;
                for (int col = 0; col < values.GetLength(1); col++)
                {
                    int tCol = 0;
                    for (int row = 0; row < values.GetLength(0); row++)
                    {
                        transposedValues[tRow, tCol] = values[row, col];
                        tCol++;
                    }
                    tRow++;
                }
                return transposedValues;
            }

            return values;
        }

        private static object[,] GetValuesFromSheetRange(Workbook workbook, Name rangeName, bool transpose = false)
        {
            // The name's Text is resolved through the whole workbook's worksheets collection, not
            // one sheet.
            return GetValuesFromSheetRange(workbook.Worksheets.GetRangeByName(rangeName?.Text), transpose);
        }

        /// <summary>
        /// Populates the <see cref="QuickReportAxisDefinition"/> argument with tuples found in the named range.
        /// </summary>
        /// <param name="axis">The axis containing the Tuples to be cleared and updated.</param>
        /// <param name="rangeValues">The values from the excel cells to create the tuples from.</param>
        private static void UpdateQuickReportColumnOrRowTuplesFromRangeValues(QuickReportAxisDefinition axis, object[,] rangeValues)
        {
            // Existing tuples are discarded, so the axis reflects only the current cell values,
            // one tuple per array row.
            axis.Tuples.Clear();
            for (int rowCount = rangeValues.GetLength(0), row = 0; row < rowCount; row++)
            {
                int colCount = rangeValues.GetLength(1);
                QuickReportTuple tuple = new QuickReportTuple();
                for (int col = 0; col < colCount; col++)
                {
                    object value = rangeValues[row, col];
                    // Empty cells give members whose text is null, and both constructor arguments
                    // receive the same text.
                    tuple.Members.Add(new QuickReportTupleMember(value?.ToString(), value?.ToString()));
                }
                
                axis.Tuples.Add(tuple);
            }

            RemoveSandboxReferences(axis);
        }

        private QuickReportRange GetQuickReportAxisRange(string quickReportId, List<Name> quickReportNamedRanges,
            string axisSuffix)
        {
            // Exact match on prefix plus id plus axisSuffix; null tells the caller the axis has no
            // range.
            Name namedRange = quickReportNamedRanges.FirstOrDefault(r =>
                r.Text == QuickReportRangeNamePrefix + quickReportId + axisSuffix);
            if (namedRange == null)
            {
                return null;
            }

            var range = namedRange.GetRange();
            // Coordinates are Aspose's zero-based first row and column plus row and column counts.
            return new QuickReportRange(range.FirstRow, range.RowCount, range.FirstColumn, range.ColumnCount);
        }

        private QuickReportDataRange GetQuickReportDataRange(Workbook workbook, string sheetName,
            string quickReportId)
        {
            Worksheet worksheet = GetWorksheet(workbook, sheetName);
            // Searches every quick report name in the workbook, not only those scoped to this
            // sheet, and takes the first exact match for each axis.
            List<Name> namedRanges = GetAllQuickReportNamedRanges(workbook);
            Name rowNamedRange = namedRanges.FirstOrDefault(range =>
                range.Text == QuickReportRangeNamePrefix + quickReportId + QuickReportRowRangeNameSuffix);
            Range workbookRowRange = workbook.Worksheets.GetRangeByName(rowNamedRange?.Text);

            Name columnNamedRange = namedRanges.FirstOrDefault(range =>
                range.Text == QuickReportRangeNamePrefix + quickReportId + QuickReportColumnRangeNameSuffix);
            Range workbookColumnRange = workbook.Worksheets.GetRangeByName(columnNamedRange?.Text);
            // The data block is where the row range's rows meet the column range's columns.
            // Example: row range at row 5 with 4 rows and column range at column 3 with 6 columns
            // give a 4x6 block starting at row 5, column 3. A sheet name that matches no worksheet
            // makes this line throw.
            Range dataRange = worksheet.Cells.CreateRange(workbookRowRange.FirstRow, workbookColumnRange.FirstColumn,
                workbookRowRange.RowCount, workbookColumnRange.ColumnCount);

            QuickReportDataRange quickReportDataRange = new QuickReportDataRange(workbookRowRange.FirstRow,
                workbookRowRange.RowCount, workbookColumnRange.FirstColumn, workbookColumnRange.ColumnCount);
            // Cell values are captured now, so the returned data range holds a snapshot of the
            // block as it stands in the workbook.
            UpdateQuickReportDataRangeFromRangeValues(quickReportDataRange, dataRange);
            return quickReportDataRange;
        }

        private static void UpdateQuickReportDataRangeFromRangeValues(QuickReportDataRange dataRange, Range sourceRange)
        {
            dataRange.Values.Clear();
            // Single-cell ranges are wrapped to 1x1 just as in GetValuesFromSheetRange.
            object[,] values = sourceRange.Value as object[,] ?? new object[,] { { sourceRange.Value } };
            int numberOfRows = values.GetLength(0);
            int currentRow = dataRange.StartRow;
            for (int row = 0; row < numberOfRows; row++)
            {
                int numberOfColumns = values.GetLength(1);
                int currentCol = dataRange.StartColumn;
                for (int col = 0; col < numberOfColumns; col++)
                {
                    object value = values[row, col];
                    // Values are added row by row with their absolute sheet position. Example:
                    // StartRow 5, StartColumn 3 and array cell [1, 2] are recorded at row 6,
                    // column 5.
                    dataRange.Values.Add(new QuickReportValue(currentRow + row, currentCol + col, value, false));
                }
            }
        }

        private static void RemoveSandboxReferences(QuickReportAxisDefinition axis)
        {
            // Only the first hierarchy whose dimension name equals }sandbox, ignoring case, is
            // removed.
            int sandboxIdx = -1;
            for (int i = 0; i < axis.Hierarchies.Count; i++)
            {
                if (axis.Hierarchies[i].DimensionName.Equals("}sandbox", StringComparison.InvariantCultureIgnoreCase))
                {
                    sandboxIdx = i;
                    break;
                }
            }

            if (sandboxIdx >= 0)
            {
                // Members go before the hierarchy so tuple positions stay aligned with hierarchy
                // positions; each tuple needs at least sandboxIdx + 1 members or RemoveAt throws.
                foreach (var tuple in axis.Tuples)
                {
                    tuple.Members.RemoveAt(sandboxIdx);
                }

                axis.Hierarchies.RemoveAt(sandboxIdx);
            }
        }
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Case-sensitive start of every quick report name; the rest of a name is the report id
        /// followed by one of the suffixes below.
        /// </summary>
        public const string QuickReportRangeNamePrefix = @"tm1\\_";

        /// <summary>
        /// Marks the host range, whose formula text carries the data source JSON.
        /// </summary>
        private const string QuickReportHostRangeNameSuffix = "_H";
        /// <summary>
        /// Slicer, row and column suffixes; most lookups compare prefix plus id plus suffix
        /// exactly, but UpdateQuickReportTuplesFromRanges only checks how the name ends.
        /// </summary>
        private const string QuickReportSlicerRangeNameSuffix = "_S";
        private const string QuickReportRowRangeNameSuffix = "_R";
        private const string QuickReportColumnRangeNameSuffix = "_C";

        //  these settings are copied to the document properties as a new style document setting
        // so we dont have to export this sheet
        private const string PA4ExcelSettingsSheetName = "Cognos_Office_Connection_Cache";
        /// <summary>
        /// Settings version; required once any cache setting is present, or
        /// GetQuickReportStorageFormat throws.
        /// </summary>
        private const string PA4ExcelStyleVersionSettingId = "CafeStyleVersion";
        /// <summary>
        /// Sheet-level property with the JSON id-to-mapping object, read from each worksheet rather
        /// than from the settings sheet.
        /// </summary>
        private const string PA4ExcelMapSheetsSettingId = "COR_MapSheets";
        /// <summary>
        /// XML setting holding one Class node per quick report query layout.
        /// </summary>
        private const string PA4ExcelLastTupleSetMappingsSettingId = "LastTupleSet_COR_Mappings";
        /// <summary>
        /// Read into QuickReportsQueryAnnotationsJson when present.
        /// </summary>
        private const string PA4ExcelLastTupleSetMapAnnotationSettingId = "LastTupleSet_COR_MapAnnotations";
        private const string PA4ExcelLastTupleSetCacheSettingIdPrefix = "LastTupleSet_";
        /// <summary>
        /// Finding any one of these keys in the cache properties is what makes
        /// GetCognosCacheProperties return settings instead of null.
        /// </summary>
        public static readonly List<string> QuickReportDocumentSettings = new List<string>
        {
            PA4ExcelMapSheetsSettingId,
            PA4ExcelStyleVersionSettingId,
            PA4ExcelLastTupleSetMappingsSettingId,
            PA4ExcelLastTupleSetMapAnnotationSettingId
        };
    }
}
