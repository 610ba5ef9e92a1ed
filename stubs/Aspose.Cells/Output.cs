// Stand-in for Aspose.Cells: file output. xlsx goes through ClosedXML, then DocumentFormat.OpenXml adds what
// ClosedXML does not keep (cached formula results, worksheet custom properties); on load the same parts, the sheets' unique ids,
// the custom XML parts, the charts' names and the web extensions are read back. HTML and CSV are written here as plain tables.
using System.Globalization;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Aspose.Cells.WebExtensions;

namespace Aspose.Cells
{
    internal static class Output
    {
        /// <summary>The namespace of the worksheet's xr:uid, the sheet's unique id.</summary>
        private const string Revision = "http://schemas.microsoft.com/office/spreadsheetml/2014/revision";

        internal static void WriteXlsx(Workbook book, Stream stream)
        {
            using var ms = new MemoryStream();
            book.X.SaveAs(ms);
            ms.Position = 0;
            using (var doc = SpreadsheetDocument.Open(ms, true))
            {
                var wbPart = doc.WorkbookPart;
                foreach (var sheetEl in wbPart.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var ws = book.Worksheets[sheetEl.Name.Value];
                    if (ws == null) continue;
                    var part = (WorksheetPart)wbPart.GetPartById(sheetEl.Id.Value);
                    WriteResults(ws, part);
                    WriteCustomProperties(ws, part);
                }
                doc.Save();
            }
            ms.Position = 0;
            ms.CopyTo(stream);
        }

        private static void WriteResults(Worksheet ws, WorksheetPart part)
        {
            foreach (var c in part.Worksheet.Descendants<S.Cell>())
            {
                if (c.CellFormula == null || c.CellReference == null) continue;
                if (!CellsHelper.TryParseCell(c.CellReference.Value, out var r, out var col)) continue;
                var v = ws.Cells[r, col].Value;
                c.CellValue?.Remove();
                c.DataType = null;
                switch (v)
                {
                    case null: continue;
                    case double d: c.CellValue = new S.CellValue(d.ToString("R", CultureInfo.InvariantCulture)); break;
                    case bool b: c.CellValue = new S.CellValue(b ? "1" : "0"); c.DataType = S.CellValues.Boolean; break;
                    case DateTime dt: c.CellValue = new S.CellValue(dt.ToOADate().ToString("R", CultureInfo.InvariantCulture)); break;
                    case string s when Values.IsError(s): c.CellValue = new S.CellValue(s); c.DataType = S.CellValues.Error; break;
                    default: c.CellValue = new S.CellValue(Values.Text(v, null)); c.DataType = S.CellValues.String; break;
                }
            }
        }

        private static void WriteCustomProperties(Worksheet ws, WorksheetPart part)
        {
            // ClosedXML carries the loaded file's list over as it was; the sheet's current list replaces it.
            foreach (var old in part.Worksheet.Elements<S.CustomProperties>().ToList())
            {
                foreach (var cp in old.Elements<S.CustomProperty>())
                    if (cp.Id?.Value != null && part.TryGetPartById(cp.Id.Value, out var oldPart)) part.DeletePart(oldPart);
                old.Remove();
            }
            if (ws.CustomProperties.Count == 0) return;
            var list = new S.CustomProperties();
            foreach (var p in ws.CustomProperties)
            {
                var propPart = part.AddNewPart<CustomPropertyPart>("application/vnd.openxmlformats-officedocument.spreadsheetml.customProperty", null);
                using (var w = new StreamWriter(propPart.GetStream(FileMode.Create), new UnicodeEncoding(false, true))) w.Write(p.Value ?? "");
                list.Append(new S.CustomProperty { Name = p.Name, Id = part.GetIdOfPart(propPart) });
            }
            // customProperties comes after the print settings and before the drawing parts in the schema order.
            var after = part.Worksheet.Elements<OpenXmlElement>().LastOrDefault(e => e is S.SheetData || e is S.SheetCalculationProperties || e is S.SheetProtection
                || e is S.ProtectedRanges || e is S.Scenarios || e is S.AutoFilter || e is S.SortState || e is S.DataConsolidate || e is S.CustomSheetViews
                || e is S.MergeCells || e is S.PhoneticProperties || e is S.ConditionalFormatting || e is S.DataValidations || e is S.Hyperlinks
                || e is S.PrintOptions || e is S.PageMargins || e is S.PageSetup || e is S.HeaderFooter || e is S.RowBreaks || e is S.ColumnBreaks);
            if (after != null) after.InsertAfterSelf(list); else part.Worksheet.Append(list);
        }

        /// <summary>Reads the parts that ClosedXML skips: worksheet custom properties and web extensions.</summary>
        private static void ReadNamedStyles(Workbook book, S.Stylesheet styles)
        {
            if (styles?.CellStyles == null) return;
            var formats = styles.CellStyleFormats?.Elements<S.CellFormat>().ToList() ?? new List<S.CellFormat>();
            foreach (var cellStyle in styles.CellStyles.Elements<S.CellStyle>())
            {
                var xf = formats.ElementAtOrDefault((int)(cellStyle.FormatId?.Value ?? 0));
                var numFmtId = xf?.NumberFormatId?.Value ?? 0;
                // A named style here keeps only its number format, its bold flag and a solid fill
                // colour. Its other font, border and alignment settings are not read, whereas
                // Aspose.Cells loads the whole style.
                var style = new Style { Name = cellStyle.Name?.Value, Number = (int)numFmtId };
                style.Custom = styles.NumberingFormats?.Elements<S.NumberingFormat>().FirstOrDefault(n => n.NumberFormatId?.Value == numFmtId)?.FormatCode?.Value;
                style.Font.IsBold = styles.Fonts?.Elements<S.Font>().ElementAtOrDefault((int)(xf?.FontId?.Value ?? 0))?.Bold != null;
                var fill = styles.Fills?.Elements<S.Fill>().ElementAtOrDefault((int)(xf?.FillId?.Value ?? 0))?.PatternFill;
                if (fill?.PatternType?.Value == S.PatternValues.Solid && fill.ForegroundColor?.Rgb?.Value is string rgb)
                {
                    style.Pattern = BackgroundType.Solid;
                    style.ForegroundColor = System.Drawing.Color.FromArgb(Convert.ToInt32(rgb, 16));
                }
                if (style.Name != null) book.NamedStyles[style.Name] = style;
            }
        }

        internal static void ReadExtras(Workbook book, byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                using var doc = SpreadsheetDocument.Open(ms, false);
                var wbPart = doc.WorkbookPart;
                foreach (var sheetEl in wbPart.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var ws = book.Worksheets[sheetEl.Name.Value];
                    if (ws == null || wbPart.GetPartById(sheetEl.Id.Value) is not WorksheetPart part) continue;
                    ReadCharts(ws, part);
                    ws.UniqueId = part.Worksheet.GetAttributes().FirstOrDefault(a => a.LocalName == "uid" && a.NamespaceUri == Revision).Value ?? ws.UniqueId;
                    foreach (var cp in part.Worksheet.Descendants<S.CustomProperty>())
                    {
                        if (cp.Id?.Value == null || part.GetPartById(cp.Id.Value) is not CustomPropertyPart propPart) continue;
                        using var s = propPart.GetStream();
                        using var reader = new StreamReader(s, Encoding.Unicode, true);
                        ws.CustomProperties.Add(cp.Name?.Value, reader.ReadToEnd().TrimEnd('\0'));
                    }
                }
                ReadNamedStyles(book, wbPart.WorkbookStylesPart?.Stylesheet);
                foreach (var xml in wbPart.CustomXmlParts)
                {
                    using var s = xml.GetStream();
                    using var ms2 = new MemoryStream();
                    s.CopyTo(ms2);
                    var id = xml.CustomXmlPropertiesPart?.DataStoreItem?.ItemId?.Value;
                    book.CustomXmlParts.Add(new CustomXmlPart { ID = id, Data = ms2.ToArray() });
                }
                var taskPanes = doc.WebExTaskpanesPart;
                var extensions = new List<OpenXmlPart>();
                if (taskPanes != null) extensions.AddRange(taskPanes.WebExtensionParts);
                foreach (var part in extensions)
                {
                    var we = new WebExtension();
                    var root = part.RootElement;
                    if (root == null) continue;
                    we.Id = root.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value;
                    foreach (var el in root.Descendants().Where(e => e.LocalName == "property"))
                    {
                        var attrs = el.GetAttributes();
                        we.Properties.Add(new WebExtensionProperty { Name = attrs.FirstOrDefault(a => a.LocalName == "name").Value, Value = attrs.FirstOrDefault(a => a.LocalName == "value").Value });
                    }
                    book.Worksheets.WebExtensions.Add(we);
                }
            }
            catch (Exception) when (bytes.Length > 0 && bytes[0] != 'P') { }
        }

        /// <summary>The sheet's charts by name, size (pixels, from the anchor) and pivot source; ClosedXML does not keep them.</summary>
        private static void ReadCharts(Worksheet ws, WorksheetPart part)
        {
            var drawing = part.DrawingsPart;
            if (drawing?.WorksheetDrawing == null) return;
            foreach (var anchor in drawing.WorksheetDrawing.Elements<OpenXmlCompositeElement>())
            {
                var frame = anchor.Descendants<Xdr.GraphicFrame>().FirstOrDefault();
                var chartRef = frame?.Descendants<C.ChartReference>().FirstOrDefault();
                if (chartRef?.Id?.Value == null || drawing.GetPartById(chartRef.Id.Value) is not ChartPart chartPart) continue;
                var chart = new Charts.Chart
                {
                    Name = frame.NonVisualGraphicFrameProperties?.NonVisualDrawingProperties?.Name?.Value,
                    PivotSource = chartPart.ChartSpace?.GetFirstChild<C.PivotSource>()?.PivotTableName?.Text
                };
                if (anchor is Xdr.TwoCellAnchor two && two.FromMarker != null && two.ToMarker != null)
                {
                    // Width and height count the whole cells crossed at a fixed 64 and 20 pixels
                    // each, ignoring column widths, row heights and the markers' offsets. A chart
                    // from B2 to F12 gives (5 − 1) × 64 = 256 by (11 − 1) × 20 = 200. Aspose.Cells
                    // gives the chart's real size.
                    chart.ChartObject.Width = (int.Parse(two.ToMarker.ColumnId.Text) - int.Parse(two.FromMarker.ColumnId.Text)) * 64;
                    chart.ChartObject.Height = (int.Parse(two.ToMarker.RowId.Text) - int.Parse(two.FromMarker.RowId.Text)) * 20;
                }
                ws.Charts.Add(chart);
            }
        }

        /// <summary>
        /// Each sheet becomes one bare table of cell text that keeps only bold and italic.
        /// Aspose.Cells HTML output also carries column widths, fills, borders, merged cells and
        /// images.
        /// </summary>
        internal static void WriteHtml(Workbook book, Stream stream, HtmlSaveOptions options)
        {
            var sb = new StringBuilder("<html><head><meta charset=\"utf-8\"/></head><body>");
            var sheets = options.ExportActiveWorksheetOnly ? new[] { book.Worksheets[book.Worksheets.ActiveSheetIndex] } : book.Worksheets.ToArray();
            foreach (var ws in sheets)
            {
                var area = options.ExportActiveWorksheetOnly && (options.ExportArea.EndRow > 0 || options.ExportArea.EndColumn > 0) ? options.ExportArea
                    : CellArea.CreateCellArea(0, 0, ws.Cells.MaxDataRow, ws.Cells.MaxDataColumn);
                sb.Append("<table>");
                for (int r = area.StartRow; r <= area.EndRow; r++)
                {
                    sb.Append("<tr>");
                    for (int c = area.StartColumn; c <= area.EndColumn; c++)
                    {
                        var cell = ws.Cells[r, c];
                        var st = cell.GetStyle();
                        sb.Append("<td style=\"").Append(st.Font.IsBold ? "font-weight:bold;" : "").Append(st.Font.IsItalic ? "font-style:italic;" : "").Append("\">")
                          .Append(WebUtility.HtmlEncode(cell.StringValue)).Append("</td>");
                    }
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
            }
            sb.Append("</body></html>");
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        internal static void WriteCsv(Worksheet ws, Stream stream)
        {
            var sb = new StringBuilder();
            for (int r = 0; r <= ws.Cells.MaxDataRow; r++)
                sb.AppendLine(string.Join(",", Enumerable.Range(0, ws.Cells.MaxDataColumn + 1).Select(c =>
                {
                    var s = ws.Cells[r, c].StringValue;
                    return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
                })));
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
