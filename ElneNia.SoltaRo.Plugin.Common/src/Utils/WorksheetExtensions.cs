/*
 * Helpers over Aspose.Cells worksheets that resolve an address, which may be a sheet-scoped or
 * workbook-level name, a pivot table name or a plain cell address, and read or write the first
 * cell it covers. An address prefixed "CUSTOMPROP:" reads or writes a worksheet custom property
 * instead. Pictures, charts and cell areas are rendered into a caller's stream by temporarily
 * changing scale, print area, margins or visibility on the live worksheet and setting them back
 * afterwards. GetPrintInfo reports page count and bookmark names taken from the sheet name and
 * custom properties. The only shared state is the static lock, which GetChartImage alone takes.
 */
using Aspose.Cells;
using Aspose.Cells.Drawing;
using Aspose.Cells.Pivot;
using Aspose.Cells.Properties;
using Aspose.Cells.Rendering;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Utils
{
    public static class WorksheetExtensions
    {
        /// <summary>
        /// Static, so it serialises chart rendering across all workbooks and threads; picture and
        /// range rendering do not take it.
        /// </summary>
        private static object _asposeLock = new object();
        /// <summary>
        /// Sheets are told apart by name, so every sheet other than the target ends up deselected.
        /// </summary>
        public static void SelectSingleSheet(this Worksheet selectedSheet)
        {
            selectedSheet.IsSelected = true;
            foreach (var sheet in selectedSheet.Workbook.Worksheets)
            {
                if (sheet.Name != selectedSheet.Name)
                {
                    sheet.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// Accepts a named range only if it lies on this worksheet; a name found on another sheet
        /// is not an error here but falls through to parsing the text as a cell address, which a
        /// name fails and so gets wrapped in the exception below.
        /// </summary>
        public static Aspose.Cells.Range GetExcelRange(this Aspose.Cells.Worksheet worksheet, string address)
        {
            var workbook = worksheet.Workbook;
            try
            {
                var range =
                    workbook.Worksheets.GetRangeByName("'" + worksheet.Name + "'!" + address) ??
                    workbook.Worksheets.GetRangeByName(address);
                if (range != null && range.Worksheet.Name.Equals(worksheet.Name))
                    return range;
                // Absolute markers are dropped and the pair split at the colon, e.g. "$A$1:$C$5"
                // becomes "A1" and "C5"; a colon at index 0 or none at all goes to the
                // single-argument form.
                var plainAddress = address.Replace("$", "");
                var colonIndex = plainAddress.IndexOf(':');
                if (colonIndex > 0)
                {
                    var upperLeft = plainAddress.Substring(0, colonIndex);
                    var lowerRight = plainAddress.Substring(colonIndex + 1);
                    return worksheet.Cells.CreateRange(upperLeft, lowerRight);
                }
                return worksheet.Cells.CreateRange(plainAddress);
            }
            catch (Exception e)
            {
                throw new Exception(
                    address + " is not a valid range for worksheet '" + worksheet?.Name + "'.", e);
            }
        }

        /// <summary>
        /// Writes only the top-left cell of the resolved range; resolution errors propagate to the
        /// caller, unlike in GetRangeValueOrNull.
        /// </summary>
        public static void PutRange(this Worksheet worksheet, string address, string value)
        {
            if (address.StartsWith("CUSTOMPROP:"))
            {
                // Every occurrence of the prefix is removed, leaving the rest as the property
                // name.
                worksheet.CustomProperties.Add(address.Replace("CUSTOMPROP:", ""), value);
                return;
            }
            var range = worksheet.GetRangeByNameOrAddress(address);
            if (range == null) return;
            var cell = worksheet.Cells[range.FirstRow, range.FirstColumn];
            if (cell != null)
                cell.Value = value;
        }

        /// <summary>
        /// Returns null for a null or empty address, a missing property, an unresolvable address
        /// (the exception is swallowed) or an empty first cell; otherwise the first cell's value as
        /// text.
        /// </summary>
        public static string GetRangeValueOrNull(this Worksheet worksheet, string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            if (address.StartsWith("CUSTOMPROP:"))
            {
                CustomProperty custProperty =
                    worksheet.CustomProperties[address.Replace("CUSTOMPROP:", "")];
                return custProperty == null ? null : custProperty.Value;
            }
            Aspose.Cells.Range range;
            try
            {
                range = worksheet.GetRangeByNameOrAddress(address);
                return range == null ? null : worksheet.Cells[range.FirstRow, range.FirstColumn]?.Value?.ToString() ?? null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries in order a sheet-scoped name, a workbook-level name, a pivot table name and
        /// finally a plain address; any failure, including the wrong-sheet check, is rethrown
        /// wrapped in an "Invalid range" exception.
        /// </summary>
        public static Aspose.Cells.Range GetRangeByNameOrAddress(this Worksheet worksheet, string address)
        {
            try
            {
                Aspose.Cells.Range range = worksheet.Workbook.Worksheets.GetRangeByName("'" + worksheet.Name + "'!" + address);
                if (range != null)
                    return range;
                range = worksheet.Workbook.Worksheets.GetRangeByName(address);
                if (range != null)
                {
                    // Compares worksheet objects by reference, so a workbook-level name defined on
                    // another sheet is rejected.
                    if (range.Worksheet != worksheet)
                    {
                        throw new Exception($"Found \'{address}\' but on wrong sheet. Found on \'{range.Worksheet.Name}\', but expected on {worksheet.Name}");
                    }
                    return range;
                }
                PivotTable pivotTable = worksheet.PivotTables[address];
                // Covers the pivot table's TableRange1, e.g. rows 2–10 and columns 0–3 give
                // CreateRange(2, 0, 9, 4).
                if (pivotTable != null)
                    return worksheet.Cells.CreateRange(pivotTable.TableRange1.StartRow, pivotTable.TableRange1.StartColumn, pivotTable.TableRange1.EndRow - pivotTable.TableRange1.StartRow + 1, pivotTable.TableRange1.EndColumn - pivotTable.TableRange1.StartColumn + 1);
                return worksheet.Cells.CreateRange(address);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Invalid range: Sheet \'{0}\' Address \'{1}\'", worksheet.Name, address), ex);
            }
        }

        /// <summary>
        /// Returns false only when the address matches neither a picture nor a chart; pictures are
        /// tried first, so a picture and a chart sharing one name always yield the picture.
        /// </summary>
        public static bool GetPictureOrChartImage(this Worksheet worksheet, string address, Stream stream, int scale)
        {
            bool result = GetPicture(worksheet, address, stream, scale);
            if (!result)
            {
                result = GetChartImage(worksheet, address, stream, scale);
            }
            return result;
        }

        private static bool GetPicture(this Worksheet worksheet, string address, Stream stream, int scale)
        {
            if (scale == 0)
            {
                scale = 100;
            }
            Picture picture = worksheet.Pictures.FirstOrDefault((Picture x) => x.Name == address);

            if (picture == null)
            {
                // Second chance: the text held at the address, in a cell or custom property, is
                // taken as the picture name.
                string pictureName = GetRangeValueOrNull(worksheet, address);

                picture = worksheet.Pictures.FirstOrDefault((Picture x) => x.Name == pictureName);

                if (picture == null)
                {
                    return false;
                }
            }

            // Scales are saved and put back in the finally block so the workbook's picture keeps
            // its size even if ToImage throws.
            int originalHeightScale = picture.HeightScale;
            int originalWidthScale = picture.WidthScale;

            try
            {
                ImageOrPrintOptions imgOptions = new ImageOrPrintOptions()
                {
                    ImageType = ImageType.Png,
                    Transparent = true
                };

                // A scale of 0 was turned into 100 above; the height scale is clamped to 10–400
                // percent, so 5 becomes 10 and 500 becomes 400.
                picture.HeightScale = Math.Min(400, Math.Max(10, scale));
                picture.WidthScale = scale;
                picture.ToImage(stream, imgOptions);
            }
            finally
            {
                picture.HeightScale = originalHeightScale;
                picture.WidthScale = originalWidthScale;
            }

            return true;
        }

        private static bool GetChartImage(this Worksheet worksheet, string address, Stream stream, int scale)
        {
            // Mirrors GetPicture for charts, but holds the static lock from lookup through restore
            // of the chart's scales.
            lock (_asposeLock)
            {
                if (scale == 0)
                {
                    scale = 100;
                }

                Aspose.Cells.Charts.Chart chart = worksheet.Charts[address];

                if (chart == null)
                {
                    // As for pictures, the text at the address may name the chart instead.
                    string chartName = GetRangeValueOrNull(worksheet, address);

                    chart = worksheet.Charts[chartName];

                    if (chart == null)
                    {
                        return false;
                    }
                }

                int originalChartHeightScale = chart.ChartObject.HeightScale;
                int originalChartWidthScale = chart.ChartObject.WidthScale;

                try
                {
                    ImageOrPrintOptions imgOptions = new ImageOrPrintOptions()
                    {
                        ImageType = ImageType.Png,
                        Transparent = true
                    };

                    chart.ChartObject.HeightScale = Math.Min(400, Math.Max(10, scale));
                    chart.ChartObject.WidthScale = scale;
                    chart.ToImage(stream, imgOptions);
                }
                finally
                {
                    chart.ChartObject.HeightScale = originalChartHeightScale;
                    chart.ChartObject.WidthScale = originalChartWidthScale;
                }

                return true;
            }
        }

        /// <summary>
        /// Renders the cells at address as an image by pointing the print area at them with zero
        /// margins, then restores the saved page setup and visibility; variableImageType must not
        /// be null, since ToLower is called on it.
        /// </summary>
        public static void GetPictureOfRange(this Worksheet worksheet, string address, Stream stream, int scale,
            string variableImageType, bool variableImageTransparency)
        {
            bool wasWorksheetInvisible = worksheet.IsVisible == false;
            // A hidden sheet is shown for the duration of the render and hidden again at the end.
            if (wasWorksheetInvisible)
                worksheet.IsVisible = true;
            if (scale == 0)
            {
                scale = 100;
            }
            // After 0 becomes 100, scale is clamped to 10–400 percent, e.g. 450 becomes 400.
            scale = Math.Min(400, Math.Max(10, scale));
            var tempPageRange = worksheet.PageSetup.PrintArea;
            var tempLeftMargin = worksheet.PageSetup.LeftMargin;
            var tempRightMargin = worksheet.PageSetup.RightMargin;
            var tempTopMargin = worksheet.PageSetup.TopMargin;
            var tempBottomMargin = worksheet.PageSetup.BottomMargin;
            worksheet.PageSetup.PrintArea = address;
            worksheet.PageSetup.LeftMargin = 0;
            worksheet.PageSetup.RightMargin = 0;
            worksheet.PageSetup.TopMargin = 0;
            worksheet.PageSetup.BottomMargin = 0;
            // Matching ignores case; any other name, "jpg" included, falls back to PNG.
            ImageType icomImageType = ImageType.Png;
            if (variableImageType.ToLower() == "bmp")
            {
                icomImageType = ImageType.Bmp;
            }
            else if (variableImageType.ToLower() == "gif")
            {
                icomImageType = ImageType.Gif;
            }
            else if (variableImageType.ToLower() == "jpeg")
            {
                icomImageType = ImageType.Jpeg;
            }
            else if (variableImageType.ToLower() == "png")
            {
                icomImageType = ImageType.Png;
            }
            else if (variableImageType.ToLower() == "svg")
            {
                icomImageType = ImageType.Svg;
            }

            // OnlyArea and OnePagePerSheet keep the print area on a single page, so page 0 holds
            // the whole range, rendered at 200 dpi.
            SheetRender sr = new SheetRender(worksheet, new ImageOrPrintOptions()
            {
                OnePagePerSheet = true,
                ImageType = icomImageType,
                HorizontalResolution = 200,
                VerticalResolution = 200,
                Transparent = variableImageTransparency,
                OnlyArea = true
            });
            // SVG and unscaled output are written straight from the renderer; SVG therefore
            // ignores scale, while raster formats are rendered, decoded and resized.
            if (scale != 100 && variableImageType.ToLower() != "svg")
            {
                using (MemoryStream tempStream = new MemoryStream())
                {
                    sr.ToImage(0, tempStream);
                    Bitmap tempBitmap = new Bitmap(tempStream);

                    // Integer percent scaling, e.g. a 1000×600 render at 150 gives 1500×900 and at
                    // 33 gives 330×198; a render under 10 pixels wide at scale 10 gives width 0,
                    // which the Bitmap constructor in ResizeImage rejects.
                    var newWidth = (tempBitmap.Width * scale) / 100;
                    var newHeight = (tempBitmap.Height * scale) / 100;
                    Bitmap newBitmap = ResizeImage(tempBitmap, newWidth, newHeight);
                    // SVG never reaches here, so the same names as above fall back to PNG.
                    ImageFormat imgFormat = ImageFormat.Png;
                    if (variableImageType.ToLower() == "bmp")
                    {
                        imgFormat = ImageFormat.Bmp;
                    }
                    else if (variableImageType.ToLower() == "gif")
                    {
                        imgFormat = ImageFormat.Gif;
                    }
                    else if (variableImageType.ToLower() == "jpeg")
                    {
                        imgFormat = ImageFormat.Jpeg;
                    }
                    else if (variableImageType.ToLower() == "png")
                    {
                        imgFormat = ImageFormat.Png;
                    }
                    newBitmap.Save(stream, imgFormat);
                    stream.Rewind();
                }
            }
            else
            {
                sr.ToImage(0, stream);
                stream.Rewind();
            }
            worksheet.PageSetup.PrintArea = tempPageRange;
            worksheet.PageSetup.LeftMargin = tempLeftMargin;
            worksheet.PageSetup.RightMargin = tempRightMargin;
            worksheet.PageSetup.TopMargin = tempTopMargin;
            worksheet.PageSetup.BottomMargin = tempBottomMargin;
            if (wasWorksheetInvisible)
                worksheet.IsVisible = false;
        }

        /// <summary>
        /// Returns a new bitmap the caller owns, holding the whole source stretched to width ×
        /// height at the source's resolution.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes source pixels, alpha included, instead of blending them over
                // the empty destination.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored tiling makes bicubic sampling at the borders read real edge pixels
                    // rather than a transparent fringe.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        public static string GetRW_WorksheetId(this Worksheet worksheet)
        {
            // Null when the property is absent.
            return worksheet.CustomProperties["RW_WORKSHEETID"]?.Value;
        }

        /// <summary>
        /// Both names default to the sheet name; the bookmark property may replace them, and the
        /// parent property, when present, overrides the parent part last.
        /// </summary>
        public static PrintPageInfo GetPrintInfo(this Worksheet worksheet)
        {
            string parentName = worksheet.Name;
            string bookmarkName = worksheet.Name;
            // Property keys are looked up literally, with the "CUSTOMPROP:" text as part of the
            // name.
            var customPropBookmarkName = worksheet.CustomProperties["CUSTOMPROP:RWBOOKMARKNAME"];
            if (customPropBookmarkName != null)
            {
                bookmarkName = customPropBookmarkName.Value;
            }
            if (bookmarkName.Contains("||"))
            {
                // "Sales||North" becomes "Sales|North" and splits into parent "Sales" and bookmark
                // "North"; any other part count, e.g. "A||B||C" or "A|x||B", leaves both names as
                // they were.
                var names = bookmarkName.Replace("||", "|").Split('|');
                if (names.Length == 2)
                {
                    parentName = names[0];
                    bookmarkName = names[1];
                }
            }
            var customPropParentName = worksheet.CustomProperties["CUSTOMPROP:RWPARENTBOOKMARKNAME"];
            if (customPropParentName != null)
            {
                parentName = customPropParentName.Value;
            }
            // Default page layout is used only to count how many pages the sheet prints to.
            SheetRender sr = new SheetRender(worksheet, new ImageOrPrintOptions()
            {
                PrintingPage = Aspose.Cells.PrintingPageType.Default
            });
            return new PrintPageInfo()
            {
                NumberOfPages = sr.PageCount,
                ReportName = parentName,
                SheetName = bookmarkName,
            };
        }
    }
}
