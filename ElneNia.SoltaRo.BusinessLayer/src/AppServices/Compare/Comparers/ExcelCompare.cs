/*
 * Compares two Excel workbooks read from streams, treating the expected one as the reference, and
 * returns readable difference messages, with an empty list meaning no difference was found.
 * GetExcelData turns every worksheet that is not very hidden and has data into an XlWorksheet
 * snapshot. Each snapshot holds the used range's values, formulas, indent levels, format strings,
 * row heights, column widths and page breaks. Compare pairs snapshots by sheet name and checks
 * them field by field, from page breaks and used range down to single cells. GetSheetImage renders
 * a sheet into the snapshot's Image, which Compare does not read.
 */
using System.Drawing;

using Aspose.Cells;
using Aspose.Cells.Rendering;

using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;

/// <summary>
/// Excel Comparer
/// </summary>
public static class ExcelCompare
{
    /// <summary>
    /// Compares excel files A and B to ensure file B matches expected file A.
    /// </summary>
    /// <param name="expectedFile">The file A in this case, every other file uses this file as the basis for comparing.</param>
    /// <param name="outputFile">File B</param>
    /// <returns>A list of differences found between file A and B. If a list containing 0 items is returned, then no differences exist.</returns>
    public static List<string> Compare(Stream expectedFile, Stream outputFile)
    {
        var differences = new List<string>();

        var expectedWorkbook = AsposeUtils.LoadWorkbook(expectedFile);
        var outputWorkbook = AsposeUtils.LoadWorkbook(outputFile);

        var excels = GetExcelData(expectedWorkbook);
        var outputExcels = GetExcelData(outputWorkbook);

        var sheetNames = excels.Select(x => x.Name).ToList();
        var outputSheetNames = outputExcels.Select(x => x.Name).ToList();

        // The cache sheet name is dropped from the name lists only, so it never yields a missing
        // or extra message; the loop below walks the full snapshot list, so a cache sheet present
        // in both workbooks is still compared.
        sheetNames.RemoveAll(x => x == "Cognos_Office_Connection_Cache");
        outputSheetNames.RemoveAll(x => x == "Cognos_Office_Connection_Cache");

        // Except is a set difference: expected sheets {A, B} and output sheets {B, C} give missing
        // A and extra C.
        var missingSheetNames = sheetNames.Except(outputSheetNames).ToList();
        var extraSheetNames = outputSheetNames.Except(sheetNames).ToList();

        if (missingSheetNames.Any() || extraSheetNames.Any())
        {
            missingSheetNames.ForEach(x =>
            {
                differences.Add($"The sheet {x} is missing.");
            });
            extraSheetNames.ForEach(x =>
            {
                differences.Add($"The sheet {x} doesn't belong.");
            });
        }

        // Only expected sheets drive this loop, so a sheet that exists only in the output gets no
        // checks beyond its extra-sheet message.
        foreach (var expectedSheet in excels)
        {
            var outputSheet = outputExcels.FirstOrDefault(x => x.Name == expectedSheet.Name);
            if (outputSheet == null)
            {
                // the sheet doesn't exist.
                continue;
            }

            // Breaks are compared as joined text, so the order matters: rows [5, 10] and [10, 5]
            // are reported as different.
            if (outputSheet.HorizontalBreaks.ToDelimitedList(", ") != expectedSheet.HorizontalBreaks.ToDelimitedList(", "))
            {
                differences.Add($"The sheet {expectedSheet.Name} horizontal page breaks do not match expected rows {expectedSheet.HorizontalBreaks.ToDelimitedList(", ")} actual rows {outputSheet.HorizontalBreaks.ToDelimitedList(", ")}.");
            }

            if (outputSheet.VerticalBreaks.ToDelimitedList(", ") != expectedSheet.VerticalBreaks.ToDelimitedList(", "))
            {
                differences.Add($"The sheet {expectedSheet.Name} vertical page breaks do not match expected columns {expectedSheet.VerticalBreaks.ToDelimitedList(", ")} actual columns {outputSheet.VerticalBreaks.ToDelimitedList(", ")}.");
            }

            if (outputSheet.UsedRangeAddress != expectedSheet.UsedRangeAddress)
            {
                differences.Add($"The sheet {expectedSheet.Name} used range is {outputSheet.UsedRangeAddress} and should be {expectedSheet.UsedRangeAddress}.");
            }

            // GetUpperBound returns the last index of a dimension. A size mismatch gets one
            // message and skips the height, width and cell checks, because those loops index both
            // snapshots with the expected sheet's bounds.
            if (expectedSheet.Data.GetUpperBound(0) != outputSheet.Data.GetUpperBound(0) ||
                expectedSheet.Data.GetUpperBound(1) != outputSheet.Data.GetUpperBound(1))
            {
                differences.Add($"The sheet {expectedSheet.Name} data range does not match the size that is expected.");
                continue;
            }

            // lastRow and lastColumn are inclusive upper bounds, so the loops use <=.
            var lastRow = expectedSheet.Data.GetUpperBound(0);
            var lastColumn = expectedSheet.Data.GetUpperBound(1);

            // Row heights and column widths may differ by up to 1 unit: 15 against 16 passes,
            // while 15 against 16.5 is reported.
            var diff = 1;
            for (var r = 0; r <= lastRow; r++)
            {
                var height = Math.Abs(expectedSheet.RowHeights![r] - outputSheet.RowHeights![r]);
                if (height <= diff)
                {
                    continue;
                }

                var expectedHeightValue = expectedSheet.RowHeights[r];
                var outputHeightValue = outputSheet.RowHeights[r];

                // Rows and columns are reported one-based, so index 0 appears as row 1.
                differences.Add($"Row {r + 1} height is '{outputHeightValue}' and should be '{expectedHeightValue}'.");
            }

            for (var c = 0; c <= lastColumn; c++)
            {
                var width = Math.Abs(expectedSheet.ColWidths![c] - outputSheet.ColWidths![c]);
                if (width <= diff)
                {
                    continue;
                }

                var expectedWidthValue = expectedSheet.ColWidths[c];
                var outputWidthValue = outputSheet.ColWidths[c];

                differences.Add($"Column {c + 1} width is '{outputWidthValue}' and should be '{expectedWidthValue}'.");
            }

            for (var r = 0; r <= lastRow; r++)
            {
                for (var c = 0; c <= lastColumn; c++)
                {
                    var expected = expectedSheet.Data[r, c];
                    var output = outputSheet.Data[r, c];

                    // Values are compared only when both cells hold one; if either side is null,
                    // the value check is skipped for that cell.
                    if (expected != null && output != null)
                    {
                        // Mixed int and double values are compared as doubles within 0.00002. For
                        // example, 3 (int) against 3.00001 differs by 0.00001 and passes.
                        if (expected is double or int && output is double or int)
                        {
                            var castExpectValue = expected is int 
                                ? Convert.ToDouble(expected) 
                                : (double)expected;
                            var castActualValue = output is int 
                                ? Convert.ToDouble(output) 
                                : (double)output;
                            var diff2 = 0.00002;

                            if (Math.Abs(castExpectValue - castActualValue) > diff2)
                            {
                                differences.Add($"The range '{AsposeUtils.GetLocationName(expectedSheet.Name, r, c)} is '{output}' and should be '{expected}'.");
                            }
                        }
                        else
                        {
                            // Any other pairing is compared as text. An int 3 against the string
                            // "3" falls here, because only one side is numeric, and it counts as
                            // equal.
                            if (expected.ToString() != output.ToString())
                            {
                                differences.Add($"The range '{AsposeUtils.GetLocationName(expectedSheet.Name, r, c)} is '{output}' and should be '{expected}'.");
                            }
                        }
                    }

                    var expectedFormula = expectedSheet.Formula[r, c]?.ToString();
                    var outputFormula = outputSheet.Formula[r, c]?.ToString();
                    // A formula difference is reported only when both formulas are present, they
                    // differ, and at least one of them starts with "=".
                    if (expectedFormula != null && outputFormula != null &&
                        expectedFormula != outputFormula)
                    {
                        if (expectedFormula.StartsWith("=") || outputFormula.StartsWith("="))
                        {
                            differences.Add($"The range formula '{AsposeUtils.GetLocationName(expectedSheet.Name, r, c)} is '{outputFormula}' and should be '{expectedFormula}'.");
                        }
                    }

                    var expectedIndentLevel = expectedSheet.IndentLevel[r, c]?.ToString();
                    var outputIndentLevel = outputSheet.IndentLevel[r, c]?.ToString();
                    // An empty expected indent level is never reported, whatever the output holds.
                    if (expectedIndentLevel != null && outputIndentLevel != null && expectedIndentLevel != outputIndentLevel && !string.IsNullOrEmpty(expectedIndentLevel))
                    {
                        differences.Add($"The range indent level '{AsposeUtils.GetLocationName(expectedSheet.Name, r, c)} is '{outputIndentLevel}' and should be '{expectedIndentLevel}'.");
                    }

                    var expectedFormatString = expectedSheet.FormatString[r, c]?.ToString();
                    var outputFormatString = outputSheet.FormatString[r, c]?.ToString();
                    // As with indents, an empty expected format string means the format is not
                    // checked.
                    if (expectedFormatString != null && outputFormatString != null && expectedFormatString != outputFormatString && !string.IsNullOrEmpty(expectedFormatString))
                    {
                        differences.Add($"The range format string '{AsposeUtils.GetLocationName(expectedSheet.Name, r, c)} is '{outputFormatString}' and should be '{expectedFormatString}'.");
                    }
                }
            }
        }

        return differences;
    }

    /// <summary>
    /// Sets the print area from A1 to the last data cell, sets all margins to zero and renders a
    /// single 200 dpi BMP page. The print area and margin changes stay on the worksheet object. The
    /// method returns null when the render writes nothing or throws.
    /// </summary>
    private static Bitmap? GetSheetImage(Worksheet worksheet)
    {
        try
        {
            // CreateRange takes a start row and column plus row and column counts; the +1 turns
            // the zero-based last index into a count, so MaxDataRow 9 gives 10 rows.
            var usedRange = worksheet.Cells.CreateRange(0, 0, worksheet.Cells.MaxDataRow + 1, worksheet.Cells.MaxDataColumn + 1);
            worksheet.PageSetup.PrintArea = usedRange.Address;
            worksheet.PageSetup.LeftMargin = 0;
            worksheet.PageSetup.RightMargin = 0;
            worksheet.PageSetup.TopMargin = 0;
            worksheet.PageSetup.BottomMargin = 0;

            var sr = new SheetRender(worksheet, new ImageOrPrintOptions
            {
                OnePagePerSheet = true,
                ImageType = Aspose.Cells.Drawing.ImageType.Bmp,
                HorizontalResolution = 200,
                VerticalResolution = 200,
            });

            var imageStream = new MemoryStream();
            sr.ToImage(0, imageStream);
            imageStream.Rewind();

            if (imageStream.Length == 0)
            {
                return null;
            }

            return new Bitmap(imageStream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one snapshot per worksheet in workbook order. Hidden sheets are kept, and only very
    /// hidden sheets are excluded.
    /// </summary>
    private static List<XlWorksheet> GetExcelData(Workbook workbook)
    {
        var excelData = new List<XlWorksheet>();

        foreach (var worksheet in workbook.Worksheets)
        {
            if (worksheet.VisibilityType == VisibilityType.VeryHidden)
            {
                continue;
            }

            // A negative MaxDataRow or MaxDataColumn means the sheet has no data, so it is left
            // out. It then shows up as missing or extra when the other workbook has a sheet of
            // that name with data.
            if (worksheet.Cells.MaxDataRow < 0 || worksheet.Cells.MaxDataColumn < 0)
            {
                continue;
            }

            var usedRange = worksheet.Cells.CreateRange(0, 0, worksheet.Cells.MaxDataRow + 1, worksheet.Cells.MaxDataColumn + 1);
            // When the range has no value, every matrix is a 1x1 placeholder holding "NULL RANGE"
            // and no image is made. Two such sheets therefore pass the cell checks, and their row
            // heights and column widths are compared only at index 0.
            if (usedRange.Value == null)
            {
                excelData.Add(new XlWorksheet
                {
                    Name = worksheet.Name,
                    UsedRangeAddress = usedRange.Address,
                    HorizontalBreaks = worksheet.HorizontalPageBreaks.Select(x => x.Row).ToList(),
                    VerticalBreaks = worksheet.VerticalPageBreaks.Select(x => x.Column).ToList(),
                    Data = new object[,] { { "NULL RANGE" } },
                    Formula = new object[,] { { "NULL RANGE" } },
                    IndentLevel = new object[,] { { "NULL RANGE" } },
                    FormatString = new object[,] { { "NULL RANGE" } },
                    RowHeights = Enumerable.Range(0, worksheet.Cells.MaxDataRow + 1).Select(x => worksheet.Cells.GetRowHeight(x)).ToList(),
                    ColWidths = Enumerable.Range(0, worksheet.Cells.MaxDataColumn + 1).Select(x => worksheet.Cells.GetColumnWidth(x)).ToList(),
                });
                continue;
            }

            // All four matrices start from Value; when Value is already a matrix, GetMatrix
            // returns that same array each time, so the formula, indent and format matrices are
            // cloned to keep their writes in separate arrays.
            var values = GetMatrix(usedRange.Value);
            var formulas = (object[,])GetMatrix(usedRange.Value).Clone();
            var indents = (object[,])GetMatrix(usedRange.Value).Clone();
            var formatString = (object[,])GetMatrix(usedRange.Value).Clone();
            // The values matrix keeps what the range returned. The three cloned matrices get their
            // cells overwritten with each cell's formula and with the indent level and custom
            // format of its display style.
            for (var r = 0; r < values.GetLength(0); r++)
            {
                for (var c = 0; c < values.GetLength(1); c++)
                {
                    var style = usedRange[r, c].GetDisplayStyle();
                    formulas[r, c] = usedRange[r, c].Formula;
                    indents[r, c] = style.IndentLevel;
                    formatString[r, c] = style.Custom;
                }
            }

            // Row heights and column widths span the same MaxDataRow + 1 rows and MaxDataColumn +
            // 1 columns as the used range. That is why Compare can index them with the data matrix
            // bounds.
            excelData.Add(new XlWorksheet
            {
                Name = worksheet.Name,
                UsedRangeAddress = usedRange.Address,
                HorizontalBreaks = worksheet.HorizontalPageBreaks.Select(x => x.Row).ToList(),
                VerticalBreaks = worksheet.VerticalPageBreaks.Select(x => x.Column).ToList(),
                Data = values,
                Formula = formulas,
                IndentLevel = indents,
                FormatString = formatString,
                Image = GetSheetImage(worksheet),
                RowHeights = Enumerable.Range(0, worksheet.Cells.MaxDataRow + 1).Select(x => worksheet.Cells.GetRowHeight(x)).ToList(),
                ColWidths = Enumerable.Range(0, worksheet.Cells.MaxDataColumn + 1).Select(x => worksheet.Cells.GetColumnWidth(x)).ToList(),
            });
        }

        return excelData;
    }

    /// <summary>
    /// A matrix is returned as the same instance. Any other value is wrapped as a 1x1 matrix
    /// holding its ToString text, so a one-cell sheet's number becomes a string and is later
    /// compared as text, without the numeric tolerance.
    /// </summary>
    public static object[,] GetMatrix(object data)
    {
        if (data is object[,] alreadyMatrix)
        {
            return alreadyMatrix;
        }

        return new object[,] { { data.ToString() } };
    }
}
