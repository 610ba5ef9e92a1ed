/*
 * Fills a PowerPoint template with content from an Excel workbook and returns the result as PPTX
 * or PDF. Worksheets that carry original report and sheet custom properties are grouped under a
 * "report.sheet" key, and each key can have several worksheet instances. Slides whose shapes link
 * to those keys through their alternative text are either rewritten in place or, when marked to
 * replicate, cloned once per instance with their links repointed. The template slides are then
 * removed and the deck can be sorted into workbook sheet order. Finally every linked shape is
 * filled with text, table cells, a rendered range image or a chart SVG. The steps must run in this
 * order: references are rewritten before cloning, cloning happens before removal, and sorting
 * happens before filling.
 */
using Aspose.Cells;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using Aspose.Cells.Rendering;
using Aspose.Slides;
using Aspose.Slides.Export;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using License = Aspose.Slides.License;
using SaveFormat = Aspose.Slides.Export.SaveFormat;
using FillType = Aspose.Slides.FillType;
using Range = Aspose.Cells.Range;
using TextParagraph = Aspose.Cells.Drawing.Texts.TextParagraph;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint
{
    /// <summary>
    /// Stateless apart from the stream factory, so one instance can serve many calls; each call
    /// loads its own workbook and presentation.
    /// </summary>
    public class PowerPointService
    {
        /// <summary>
        /// Supplies every MemoryStream this class writes: the final output, rendered range PNGs and
        /// chart SVGs.
        /// </summary>
        private readonly StreamFactory _streamFactory;

        public PowerPointService(StreamFactory streamFactory)
        {
            _streamFactory = streamFactory;
        }

        /// <summary>
        /// Throws when the template stream is null. The workbook is read from
        /// excelFile.OutputFileStream. The returned stream holds the saved presentation, and it is
        /// not rewound here.
        /// </summary>
        public MemoryStream CreatePowerPoint(Stream powerPointSourceFile, OutputFile excelFile, JobPowerPointOptionsMetadata jobPowerPointOptionsMetadata)
        {
            if (powerPointSourceFile == null)
                throw new Exception("Missing PowerPoint Template File");

            // License here is the alias for the Slides license type, so this call licenses the
            // presentation API from the named file before any Presentation is created.
            new License().SetLicense("Aspose.Cells.lic");

            // Load Excel Workbook
            Workbook excelWorkbook = AsposeUtils.LoadFromStream(excelFile.OutputFileStream);

            // Get sheet map and sheet order
            Dictionary<string, PowerPointExcelSheetReference> sheetMap = new();
            // Holds the report name plus the actual worksheet name in workbook order, while
            // sheetMap keys use the original sheet name. Only PowerPointSlideOrder reads this
            // list, when sorting.
            List<string> sheetOrder = new();
            foreach (var worksheet in excelWorkbook.Worksheets)
            {
                // The ?. operators mean a missing custom property gives null rather than an
                // exception.
                var originalReportName = worksheet.CustomProperties["RW_ORIGINAL_REPORTNAME"]?.Value;
                var originalSheetName = worksheet.CustomProperties["RW_ORIGINAL_SHEETNAME"]?.Value;
                var originalSheetSetId = worksheet.CustomProperties["RW_SET_ID"]?.Value;

                // A worksheet without an original sheet name is skipped entirely: it goes neither
                // into the map nor into the sort order.
                if (originalSheetName == null)
                    continue;

                // For example, report "Sales" and original sheet "Summary" give the key
                // "Sales.Summary". A null report name gives ".Summary".
                string sheetNameKey = originalReportName + "." + originalSheetName;

                // The first worksheet found for a key sets the reference's report, sheet and set
                // id. Later worksheets with the same key only add instances.
                if (!sheetMap.ContainsKey(sheetNameKey))
                {
                    sheetMap[sheetNameKey] = new PowerPointExcelSheetReference(originalReportName, originalSheetName, originalSheetSetId);
                }

                var sheetName = worksheet.Name;
                var sheetSetValue = worksheet.CustomProperties["RW_SET_VALUE"]?.Value;
                var sheetSetParameters = worksheet.CustomProperties["RW_SET_PARAMETERS"]?.Value;
                // Instances are kept in workbook order, so clone pass i uses the i-th worksheet
                // that shares the key. For example, "Summary East" and "Summary West", both with
                // original sheet "Summary", become instances 0 and 1.
                sheetMap[sheetNameKey].WorksheetInstances.Add(new PowerPointExcelSheetInstance(sheetName, sheetSetValue, sheetSetParameters));
                sheetOrder.Add(originalReportName + "." + sheetName);
            }

            // Load PowerPoint Presentation
            var powerPointPresentation = new Presentation(powerPointSourceFile);

            // Convert references in any don't replicate slides before we clone them
            foreach (var slide in powerPointPresentation.Slides.ToList())
            {
                // Runs on every template slide, replicated ones included, before
                // PowerPointSlideInfo reads them, so any single-instance link already names its
                // real worksheet.
                UpdateNonReplicatedWorksheetNameReferences(slide, sheetMap);
            }

            // PowerPointSlideInfo supplies DoReplicate, ReplicationSheetSetId and
            // CountSheetsToCreate, which drive the grouping and cloning below.
            List<PowerPointSlideInfo> slideInfos = powerPointPresentation.Slides.Select(x => new PowerPointSlideInfo(x, sheetMap)).ToList();
            // Each non-replicated slide becomes a group of its own, and runs of adjacent
            // replicated slides with the same set id form one group. For example, A(no), B(set 1),
            // C(set 1), D(set 2), E(no) gives [A], [B, C], [D], [E].
            List<List<PowerPointSlideInfo>> slideInfosToProcess = new List<List<PowerPointSlideInfo>>();
            string currentReplicationSlideSetId = string.Empty;
            List<PowerPointSlideInfo> replicatedSlidesList = null;
            foreach (var slideInfo in slideInfos)
            {
                if (!slideInfo.DoReplicate)
                {
                    if (replicatedSlidesList != null && replicatedSlidesList.Any())
                    {
                        slideInfosToProcess.Add(replicatedSlidesList);
                        replicatedSlidesList = new List<PowerPointSlideInfo>();
                    }

                    slideInfosToProcess.Add(new List<PowerPointSlideInfo>(){slideInfo});
                    continue;
                }

                // A change of set id closes the open group. On the first replicated slide the list
                // is still null, so the empty starting id never closes anything.
                if (slideInfo.ReplicationSheetSetId != currentReplicationSlideSetId && replicatedSlidesList != null && replicatedSlidesList.Any())
                {
                    slideInfosToProcess.Add(replicatedSlidesList);
                    replicatedSlidesList = new List<PowerPointSlideInfo>();
                }

                if (replicatedSlidesList == null)
                {
                    replicatedSlidesList = new List<PowerPointSlideInfo>();
                }

                currentReplicationSlideSetId = slideInfo.ReplicationSheetSetId;
                replicatedSlidesList.Add(slideInfo);
            }
            
            // Flushes a replicated group that runs to the last slide, since no later
            // non-replicated slide closed it.
            if (replicatedSlidesList != null && replicatedSlidesList.Any())
            {
                slideInfosToProcess.Add(replicatedSlidesList);
            }

            // Duplicate slides that are marked to be duplicated based on source workbook
            foreach (var slideInfoSet in slideInfosToProcess)
            {
                // The first slide of a group decides whether the whole group is cloned and how
                // many passes are made.
                var firstSlideInSet = slideInfoSet.FirstOrDefault();
                if (firstSlideInSet == null || !firstSlideInSet.DoReplicate)
                    continue;

                // currentSlide always points at the slide inserted last, so clones stack in order
                // right after the template. For a group [B, C] at indexes 1 and 2 with two passes,
                // the deck becomes B, B', C', B'', C'', C.
                var currentSlide = firstSlideInSet.Slide;
                for (int duplicateIndex = 0; duplicateIndex < firstSlideInSet.CountSheetsToCreate; duplicateIndex++)
                {
                    foreach (var slideInfo in slideInfoSet)
                    {
                        var newSlide = powerPointPresentation.Slides.AddClone(slideInfo.Slide);
                        // SlideNumber minus FirstSlideNumber turns a slide number into a
                        // zero-based collection index, which is what Reorder expects.
                        var currentSlideIndex = currentSlide.SlideNumber - powerPointPresentation.FirstSlideNumber;
                        var newSlideIndex = newSlide.SlideNumber - powerPointPresentation.FirstSlideNumber;
                        // AddClone appends at the end, so the clone is only moved when the end is
                        // not already the wanted position.
                        if(currentSlideIndex + 1 != newSlideIndex)
                            powerPointPresentation.Slides.Reorder(currentSlideIndex + 1, newSlide);
                        currentSlide = newSlide;
                        // duplicateIndex tells the clone which worksheet instance of each
                        // multi-instance link it should point at.
                        UpdateReplicatedWorksheetNameReferences(newSlide, sheetMap, duplicateIndex);
                    }
                }
            }

            // Remove the original slides that had links but we're marked to duplicate
            foreach (var slideInfoSet in slideInfosToProcess)
            {
                // Templates are removed in a separate pass after all groups are cloned, because
                // each group's first clone is positioned relative to its template slide.
                var firstSlideInSet = slideInfoSet.FirstOrDefault();
                if (firstSlideInSet == null || !firstSlideInSet.DoReplicate)
                    continue;

                foreach (var slideInfo in slideInfoSet)
                {
                    powerPointPresentation.Slides.Remove(slideInfo.Slide);
                }
            }
            
            // Re-order Slides onto beginning of presentation
            if (jobPowerPointOptionsMetadata.SortSlidesInWorksheetOrder)
            {
                // PowerPointSlideOrder (built from sheetOrder) decides whether a slide is
                // Excel-connected and what its sort position is.
                var slideOrders = powerPointPresentation.Slides.Select(x => new PowerPointSlideOrder(x, sheetOrder)).ToList();
                // If there is any slide with excel link then reorder NON-EXCEL slide
                if (slideOrders.Any(x => x.ExcelConnected))
                {
                    // Connected slides are put in workbook sheet order no matter where they sat in
                    // the deck.
                    var excelSlides = slideOrders
                        .Where(x => x.ExcelConnected)
                        .OrderBy(x => x.SlideOrder)
                        .Select(x => x.Slide)
                        .ToList();

                    // The anchor is the current slide number of the first slide in sorted order,
                    // not the earliest connected slide in the deck. Unconnected slides before it
                    // stay in front of the block and those after it follow it.
                    var insertSlideNumber = excelSlides.First().SlideNumber;

                    var previousSlides = slideOrders
                        .Where(x => !x.ExcelConnected && x.Slide.SlideNumber < insertSlideNumber)
                        .OrderBy(x => x.SlideOrder)
                        .Select(x => x.Slide)
                        .ToList();

                    var followingSlides = slideOrders
                        .Where(x => !x.ExcelConnected && x.Slide.SlideNumber > insertSlideNumber)
                        .OrderBy(x => x.SlideOrder)
                        .Select(x => x.Slide)
                        .ToList();

                    // For example, a title slide before the anchor and a closing slide after it
                    // give title, sorted connected slides, closing. Reorder(0, ...) lays this
                    // sequence out from the first position.
                    var slideOrder = previousSlides.Concat(excelSlides).Concat(followingSlides).ToArray();

                    powerPointPresentation.Slides.Reorder(0, slideOrder);
                }
            }




            // The fill pass runs after cloning, removal and sorting, so each shape's alternative
            // text already names the worksheet instance it should read from.
            foreach (var slide in powerPointPresentation.Slides)
            {
                foreach (var shape in slide.Shapes)
                {
                    try
                    {
                        // Parse returns null for shapes without an Excel link in their alternative
                        // text, and those shapes are left untouched.
                        PowerPointExcelLink linkInfo = PowerPointExcelLink.Parse(shape);
                        if (linkInfo == null)
                            continue;

                        // A link whose worksheet name is not in the workbook is skipped without an
                        // error.
                        var worksheet = excelWorkbook.Worksheets[linkInfo.SheetName];
                        if (worksheet == null)
                            continue;

                        if (shape is IAutoShape autoShape)
                        {
                            // ParseAdditionalForTextBoxName chooses between copying a named
                            // worksheet text box and replacing {address} placeholders in the
                            // shape's own text.
                            if (linkInfo.ParseAdditionalForTextBoxName(worksheet))
                                ProcessPowerPointTextBoxAutoShape(worksheet, autoShape, linkInfo);
                            else
                                ProcessPowerPointEmbeddedAutoShape(worksheet, autoShape, linkInfo);
                        }

                        // This runs in addition to the auto shape handling above. CellAddress is
                        // first tried as a chart name and only then as a range name or address.
                        if (!string.IsNullOrEmpty(linkInfo.CellAddress))
                        {
                            var chart = worksheet.Charts[linkInfo.CellAddress];
                            if (chart != null)
                            {
                                ProcessPowerPointChart(shape, chart);
                            }
                            else
                            {
                                // The resolved range is used only for table shapes. Picture frames
                                // re-resolve the address through the print area.
                                var range = worksheet.GetRangeByNameOrAddress(linkInfo.CellAddress);

                                if (shape is ITable tableShape)
                                {
                                    ProcessPowerPointTable(tableShape, range, linkInfo);
                                }

                                if (shape is PictureFrame pictureFrame)
                                {
                                    var fitToFrameType = linkInfo.GetFitToFrameType(jobPowerPointOptionsMetadata.MaintainAspectRatio);
                                    ProcessPowerPointPictureFrame(worksheet, linkInfo.CellAddress, fitToFrameType, pictureFrame,
                                        jobPowerPointOptionsMetadata);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure is rethrown with the slide number, shape name and
                        // alternative text so the broken link can be found in the template.
                        throw new Exception($"Error processing slide # {slide.SlideNumber} shape {shape.Name} with alt text {shape.AlternativeText} ", ex);
                    }
                }
            }

            // Filled slides are saved into a fresh factory stream, either as PDF or as PPTX.
            MemoryStream newPowerPointPresentation = _streamFactory.CreateStream();

            if (jobPowerPointOptionsMetadata.PdfOutput)
            {
                var pdfOption = new PdfOptions();
                // Metafiles are kept as vector content in the PDF instead of being converted to
                // PNG.
                pdfOption.SaveMetafilesAsPng = false;
                if (jobPowerPointOptionsMetadata.LowQualityPdf)
                {
                    // The low-quality PDF option lets images be compressed down to a 64 dpi target
                    // with JPEG quality 95.
                    pdfOption.BestImagesCompressionRatio = true;
                    pdfOption.SufficientResolution = 64;
                    pdfOption.JpegQuality = 95;
                }
                powerPointPresentation.Save(newPowerPointPresentation, SaveFormat.Pdf, pdfOption);
            }
            else
            {
                powerPointPresentation.Save(newPowerPointPresentation, SaveFormat.Pptx);
            }

            return newPowerPointPresentation;
        }

        /// <summary>
        /// Only a link whose key has exactly one worksheet instance is rewritten here.
        /// Multi-instance links are left for the per-clone rewrite.
        /// </summary>
        private static void UpdateNonReplicatedWorksheetNameReferences(ISlide slide, Dictionary<string, PowerPointExcelSheetReference> sheetMap)
        {
            var excelLinks = new List<PowerPointExcelLink>();
            foreach (var shape in slide.Shapes.ToList())
            {
                var linkInfo = PowerPointExcelLink.Parse(shape);
                if (linkInfo == null)
                    continue;

                excelLinks.Add(linkInfo);

                // A key that is not in sheetMap gives null, and the pattern check below then skips
                // the shape.
                var sheetReference = sheetMap.GetValueOrNull(linkInfo.FileAndSheetName);
                
                // Matches only a non-null reference with exactly one instance. Unknown keys and
                // keys with several instances fall through to continue.
                if (sheetReference is not { WorksheetInstances.Count: 1 })
                    continue;

                // Replace changes every occurrence of the original sheet name anywhere in the
                // alternative text, not only on the sheet line.
                shape.AlternativeText = shape.AlternativeText.Replace(linkInfo.SheetName, sheetReference.WorksheetInstances.First().SheetName);
            }
            // The slide is tagged only when all of its links share one key. A slide with no links
            // gives a count of zero and gets no tag, and a count of one guarantees that First has
            // an item.
            if (excelLinks.Select(x => x.FileAndSheetName).Distinct().Count() == 1)
            {
                slide.CustomData.Tags.Add("RW_SHEET_MAPPING", excelLinks.First().FileAndSheetName);
            }
        }
        /// <summary>
        /// Called once for each clone with the pass index. It rewrites line two of each link's
        /// alternative text to the chosen worksheet and tags the slide with the report and sheet it
        /// follows.
        /// </summary>
        private static void UpdateReplicatedWorksheetNameReferences(ISlide slide, Dictionary<string, PowerPointExcelSheetReference> sheetMap,int sheetIndex)
        {
            // Three tag candidates are collected, and the final tag prefers the sort link, then
            // the first multi-instance link, then the first single-instance link.
            string lastFileAndSheetName = null;
            string lastFileAndSheetNameForReplicate = null;
            string lastFileAndSheetNameForSort = null;
            // The first multi-instance link fixes the set value. Later links on the same slide
            // pick their instance by that value, so all links on one clone show the same set even
            // when their worksheets are ordered differently.
            string sheetSetValue = string.Empty;

            foreach (var shape in slide.Shapes.ToList())
            {
                var linkInfo = PowerPointExcelLink.Parse(shape);
                if (linkInfo == null)
                    continue;

                var sheetReference = sheetMap.GetValueOrDefault(linkInfo.FileAndSheetName);
                if (sheetReference == null)
                    continue;

                // Lines are split on \n, with \r removed and whitespace trimmed, so both CRLF and
                // LF alternative text are handled.
                var alternateTextLines = shape.AlternativeText.Split('\n').Select(x => x.Replace("\r", "").Trim()).ToList();

                // A link needs at least two lines, because line index 1 holds the sheet name that
                // gets replaced.
                if (alternateTextLines.Count < 2)
                    continue;

                string sheetName;

                if (sheetReference.WorksheetInstances.Count == 1)
                {
                    sheetName = sheetReference.WorksheetInstances.First().SheetName;
                    if (string.IsNullOrEmpty(lastFileAndSheetName))
                        lastFileAndSheetName = linkInfo.ExcelFileName + "." + sheetName;
                }
                else
                {
                    if (string.IsNullOrEmpty(sheetSetValue))
                    {
                        // sheetIndex must be below this key's instance count, so every
                        // multi-instance key on a replicated slide needs at least
                        // CountSheetsToCreate instances.
                        sheetSetValue = sheetReference.WorksheetInstances[sheetIndex].SheetSetValue;
                        sheetName = sheetReference.WorksheetInstances[sheetIndex].SheetName;
                    }
                    else
                    {
                        // When no instance carries the fixed set value, the choice falls back to
                        // the instance at the pass index.
                        sheetName = sheetReference.WorksheetInstances.FirstOrDefault(x => x.SheetSetValue == sheetSetValue)?.SheetName ?? sheetReference.WorksheetInstances[sheetIndex].SheetName;
                    }

                    if(string.IsNullOrEmpty(lastFileAndSheetNameForReplicate))
                        lastFileAndSheetNameForReplicate = linkInfo.ExcelFileName + "." + sheetName;
                }

                // Only the second line is changed, so any other line that contains the sheet name
                // keeps it.
                alternateTextLines[1] = alternateTextLines[1].Replace(linkInfo.SheetName, sheetName);
                // The lines are joined back with Environment.NewLine, so the original line endings
                // and surrounding whitespace are not kept.
                shape.AlternativeText = alternateTextLines.ToDelimitedList(Environment.NewLine);

                if (linkInfo.UseForSort)
                    lastFileAndSheetNameForSort = linkInfo.ExcelFileName + "." + sheetName;
            }

            // The tag value is null when no link on the slide resolved to a known key.
            slide.CustomData.Tags.Add("RW_SHEET_MAPPING", lastFileAndSheetNameForSort ?? lastFileAndSheetNameForReplicate ?? lastFileAndSheetName);
        }

        /// <summary>
        /// Replaces each {name-or-address} placeholder in the shape's text with the text of that
        /// range. The regex matches brace pairs that contain no other braces.
        /// </summary>
        public void ProcessPowerPointEmbeddedAutoShape(Worksheet worksheet, IAutoShape autoShape, PowerPointExcelLink linkInfo)
        {
            var matches = Regex.Matches(autoShape.TextFrame.Text, @"\{([^\{\}]+)\}");

            foreach (Match match in matches)
            {
                var rangeText = match.Value;
                // Every brace is stripped, so "{B2}" becomes the address "B2".
                var rangeAddress = rangeText.Replace("{", "").Replace("}", "");
                if (string.IsNullOrEmpty(rangeAddress))
                    continue;

                for (var paragraphIndex = 0; paragraphIndex < autoShape.TextFrame.Paragraphs.Count; paragraphIndex++)
                {
                    var paragraph = autoShape.TextFrame.Paragraphs[paragraphIndex];

                    // When formatting is copied, each portion that contains the placeholder is
                    // first split so the placeholder sits in its own portion. The cell style is
                    // then applied only to the placeholder. For example, "Total: {B2} units"
                    // becomes "Total: ", "{B2}" and " units".
                    if (linkInfo.CopyFormat)
                    {
                        foreach (var portion in paragraph.Portions.OfType<Portion>().ToList())
                        {
                            if (portion.Text.Contains(rangeText))
                            {
                                var portionText = portion.Text;
                                // The pieces are inserted right after the original portion, and
                                // each one is a copy of it so it keeps its formatting.
                                var portionIndex = paragraph.Portions.IndexOf(portion) + 1;
                                while (portionText.Length > 0)
                                {
                                    var portionTextIndex = portionText.IndexOf(rangeText);
                                    if (portionTextIndex > 0)
                                    {
                                        paragraph.Portions.Insert(portionIndex, new Portion(portion)
                                        {
                                            Text = portionText.Substring(0, portionTextIndex)
                                        });
                                        portionText = portionText.Substring(portionTextIndex);
                                    }
                                    else if (portionTextIndex == 0)
                                    {
                                        paragraph.Portions.Insert(portionIndex, new Portion(portion)
                                        {
                                            Text = portionText.Substring(0, rangeText.Length)
                                        });
                                        portionText = portionText.Substring(rangeText.Length);
                                    }
                                    else if (portionTextIndex == -1)
                                    {
                                        paragraph.Portions.Insert(portionIndex, new Portion(portion)
                                        {
                                            Text = portionText
                                        });
                                        portionText = string.Empty;
                                    }
                                    portionIndex++;
                                }
                                // The original portion is removed after its pieces, which together
                                // hold the same text, are in place.
                                paragraph.Portions.Remove(portion);
                            }
                        }
                    }

                    // This pass replaces the placeholder in every portion that contains it,
                    // whether or not the portions were split above.
                    for (var portionIndex = 0; portionIndex < paragraph.Portions.Count; portionIndex++)
                    {
                        var portion = paragraph.Portions[portionIndex];
                        try
                        {
                            if (portion.Text == null || !portion.Text.Contains(rangeText))
                                continue;

                            // The range is resolved again for each matching portion and flattened
                            // to text by GetRangeText.
                            var range = worksheet.GetRangeByNameOrAddress(rangeAddress);
                            var rangeValue = GetRangeText(range);

                            if (linkInfo.CopyFormat)
                            {
                                // Get the first cell's display style and apply it to the portion
                                var style = range.GetCellOrNull(0, 0)?.GetDisplayStyle() ?? worksheet.Workbook.DefaultStyle;
                                // Bold is only switched on, never off, and the text fill is set to
                                // the cell's font colour.
                                portion.PortionFormat.FontBold = style.Font.IsBold ? NullableBool.True : portion.PortionFormat.FontBold;
                                var fontColor = style.Font.Color.ToArgb();
                                portion.PortionFormat.FillFormat.FillType = FillType.Solid;
                                portion.PortionFormat.FillFormat.SolidFillColor.Color = Color.FromArgb(fontColor);
                            }

                            // A failure while resolving or formatting one portion is swallowed,
                            // which leaves that portion's placeholder text as it was.
                            portion.Text = portion.Text.Replace(rangeText, rangeValue);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all of the shape's paragraphs with those of the worksheet text box named by the
        /// link, portion by portion, along with fonts and paragraph settings.
        /// </summary>
        public void ProcessPowerPointTextBoxAutoShape(Worksheet worksheet, IAutoShape autoShape, PowerPointExcelLink linkInfo)
        {
            var textBox = worksheet.TextBoxes[linkInfo.TextBoxName];
            // Autofit is turned off so the copied font sizes are kept as they are.
            autoShape.TextFrame.TextFrameFormat.AutofitType = TextAutofitType.None;
            autoShape.TextFrame.Paragraphs.Clear();
            var paragraphSettingsMap = GetTextBoxParagraphSettingsMap(textBox);
            for (var paragraphIndex = 0; paragraphIndex < textBox.TextBody.TextParagraphs.Count; paragraphIndex++)
            {
                // The whole text body text is used because the FontSetting StartIndex values point
                // into the full text, not into the paragraph.
                var text = textBox.TextBody.Text;
                var sourceParagraph = textBox.TextBody.TextParagraphs[paragraphIndex];
                // The map lookup relies on each source paragraph object having been keyed by
                // GetTextBoxParagraphSettingsMap.
                var sourceFontSettings = paragraphSettingsMap[sourceParagraph];

                var shapeParagraph = GetParagraphFromTextBoxText(text, sourceFontSettings);

                // The paragraph is inserted before formatting is applied, and it keeps the same
                // index it had in the source text box.
                autoShape.TextFrame.Paragraphs.Insert(paragraphIndex, shapeParagraph);

                ApplyTextBoxFormattingToShape(shapeParagraph, sourceParagraph, sourceFontSettings);
            }
        }

        /// <summary>
        /// Renders the worksheet range at the picture's current pixel size as a PNG and swaps it
        /// into the frame. The sheet's print area and margins are changed for the render and then
        /// set back.
        /// </summary>
        public void ProcessPowerPointPictureFrame(Worksheet worksheet, string address, PowerPointExcelLink.FitToFrameType fitToFrameType, PictureFrame pictureFrame, JobPowerPointOptionsMetadata jobPowerPointOptions)
        {
            var originalPrintArea = worksheet.PageSetup.PrintArea;
            var originalLeftMargin = worksheet.PageSetup.LeftMargin;
            var originalRightMargin = worksheet.PageSetup.RightMargin;
            var originalTopMargin = worksheet.PageSetup.TopMargin;
            var originalBottomMargin = worksheet.PageSetup.BottomMargin;

            //set the print area
            worksheet.PageSetup.PrintArea = address;
            // Zero margins make the rendered image hold only the cells of the area.
            worksheet.PageSetup.LeftMargin = 0;
            worksheet.PageSetup.RightMargin = 0;
            worksheet.PageSetup.TopMargin = 0;
            worksheet.PageSetup.BottomMargin = 0;

            var options = new ImageOrPrintOptions();
            // The desired size is the pixel size of the picture the frame holds now, with the
            // aspect ratio kept.
            options.SetDesiredSize(pictureFrame.PictureFormat.Picture.Image.Width, pictureFrame.PictureFormat.Picture.Image.Height, true);
            // One page per sheet with OnlyArea puts the whole print area onto page 0, which is the
            // only page rendered.
            options.OnePagePerSheet = true;
            options.ImageType = ImageType.Png;
            options.HorizontalResolution = jobPowerPointOptions.ImagePpi;
            options.VerticalResolution = jobPowerPointOptions.ImagePpi;
            options.OnlyArea = true;

            var sr = new SheetRender(worksheet, options);

            MemoryStream pngFile = _streamFactory.CreateStream();
            sr.ToImage(0, pngFile);
            // The stream is rewound so AddImage reads the PNG from its start.
            pngFile.Rewind();
            pictureFrame.PictureFormat.Picture.Image = pictureFrame.Presentation.Images.AddImage(pngFile);
            // The ratio comes from the new image. For example, a 400x200 image gives 0.5, so
            // FitToWidth with width 300 sets height 150, and FitToHeight with height 150 sets
            // width 300. Any other fit type keeps the frame's size.
            var realAspectRatio = pictureFrame.PictureFormat.Picture.Image.Height / (float)pictureFrame.PictureFormat.Picture.Image.Width;
            // The aspect lock is released so Height or Width can be set on its own.
            pictureFrame.PictureFrameLock.AspectRatioLocked = false;
            if (fitToFrameType == PowerPointExcelLink.FitToFrameType.FitToWidth)
                pictureFrame.Height = pictureFrame.Width * realAspectRatio;
            else if (fitToFrameType == PowerPointExcelLink.FitToFrameType.FitToHeight)
                pictureFrame.Width = pictureFrame.Height / realAspectRatio;

            // Data in PPT should be shown with the intended size.
            pictureFrame.PictureFormat.Dpi = jobPowerPointOptions.ImagePpi;

            // Reset Print Area
            worksheet.PageSetup.PrintArea = originalPrintArea;
            // The original page setup is restored so later links to the same sheet render with the
            // workbook's own settings.
            worksheet.PageSetup.LeftMargin = originalLeftMargin;
            worksheet.PageSetup.RightMargin = originalRightMargin;
            worksheet.PageSetup.TopMargin = originalTopMargin;
            worksheet.PageSetup.BottomMargin = originalBottomMargin;
        }

        /// <summary>
        /// Fills a table shape from the range and skips hidden worksheet rows and columns. The
        /// table is grown or shrunk to match the visible cell count.
        /// </summary>
        public void ProcessPowerPointTable(ITable tableShape, Range range, PowerPointExcelLink linkInfo)
        {
            var visibleRowIndices = new List<int>();
            var visibleColumnIndices = new List<int>();
            // Row indexes run from FirstRow up to FirstRow plus RowCount, excluding the end.
            // Columns work the same way.
            for (var rowIndex = range.FirstRow; rowIndex < range.FirstRow + range.RowCount; rowIndex++)
            {
                if (!range.Worksheet.Cells.Rows[rowIndex].IsHidden)
                    visibleRowIndices.Add(rowIndex);
            }
            for (var columnIndex = range.FirstColumn; columnIndex < range.FirstColumn + range.ColumnCount; columnIndex++)
            {
                if (!range.Worksheet.Cells.Columns[columnIndex].IsHidden)
                    visibleColumnIndices.Add(columnIndex);
            }
            // New rows and columns are clones of the last existing ones, so they take its
            // formatting. This needs the table to start with at least one row and one column.
            while (tableShape.Rows.Count < visibleRowIndices.Count)
            {
                tableShape.Rows.AddClone(tableShape.Rows[tableShape.Rows.Count - 1], false);
            }
            while (tableShape.Columns.Count < visibleColumnIndices.Count)
            {
                tableShape.Columns.AddClone(tableShape.Columns[tableShape.Columns.Count - 1], false);
            }
            // Extra rows and columns are trimmed from the end, which keeps the leading ones and
            // their formatting.
            while (tableShape.Rows.Count > visibleRowIndices.Count)
            {
                tableShape.Rows.RemoveAt(tableShape.Rows.Count - 1, false);
            }
            while (tableShape.Columns.Count > visibleColumnIndices.Count)
            {
                tableShape.Columns.RemoveAt(tableShape.Columns.Count - 1, false);
            }
            for (var visibleRowIndex = 0; visibleRowIndex < visibleRowIndices.Count; visibleRowIndex++)
            {
                // Resets on each row. In a run of adjacent merged cells only the first receives
                // text, because writing to the others would overwrite the merged content.
                var isMergedRow = false;
                for (var visibleColumnIndex = 0; visibleColumnIndex < visibleColumnIndices.Count; visibleColumnIndex++)
                {
                    var rowIndex = visibleRowIndices[visibleRowIndex];
                    var columnIndex = visibleColumnIndices[visibleColumnIndex];

                    // StringValue gives the cell's displayed text, so number formats are kept.
                    var rangeValue = range.Worksheet.Cells[rowIndex, columnIndex].StringValue ?? "";

                    // The table indexer takes the column first and the row second.
                    var textFrame = tableShape[visibleColumnIndex, visibleRowIndex].TextFrame;

                    if (tableShape[visibleColumnIndex, visibleRowIndex].IsMergedCell)
                    {
                        if (!isMergedRow)
                        {
                            isMergedRow = true;
                            textFrame.Text = rangeValue;
                        }
                    }
                    else
                    {
                        isMergedRow = false;
                        textFrame.Text = rangeValue;
                    }

                    if (linkInfo.CopyFormat)
                    {
                        // The cell's display style supplies bold (only switched on) and a solid
                        // text fill in its font colour for every portion in the cell.
                        var style = range.Worksheet.Cells[rowIndex, columnIndex].GetDisplayStyle();
                    
                        foreach (var paragraph in textFrame.Paragraphs)
                        {
                            foreach (var portion in paragraph.Portions)
                            {
                                portion.PortionFormat.FontBold = style.Font.IsBold ? NullableBool.True : portion.PortionFormat.FontBold;
                                portion.PortionFormat.FillFormat.FillType = FillType.Solid;
                                portion.PortionFormat.FillFormat.SolidFillColor.Color = Color.FromArgb(style.Font.Color.ToArgb());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the Excel chart to the frame's size in points, renders it as SVG and swaps it
        /// into the frame. Any other shape type throws.
        /// </summary>
        public void ProcessPowerPointChart(IShape shape, Chart chart)
        {
            if (shape is not PictureFrame pictureFrame)
                throw new Exception("Source object is a chart and target object is not a picture frame.");

            // The integer casts truncate, so a frame 300.7 points high gives a chart 300 points
            // high.
            chart.ChartObject.HeightPt = (int)pictureFrame.Height;
            chart.ChartObject.WidthPt = (int)pictureFrame.Width;
           
            var image = _streamFactory.CreateStream();

            chart.ToImage(image, new ImageOrPrintOptions{ImageType = ImageType.Svg, Quality = 100});
            // The SVG stream is rewound so SvgImage reads it from its start.
            image.Rewind();
            ISvgImage svgImage = new SvgImage(image);
            pictureFrame.PictureFormat.Picture.Image = pictureFrame.Presentation.Images.AddImage(svgImage);
        }

        /// <summary>
        /// A multi-cell range's Value is a two-dimensional array whose items are flattened in
        /// row-major order and joined with newlines. For example, [[1,2],[3,4]] gives "1", "2", "3"
        /// and "4" on separate lines. A single cell uses its formatted string value.
        /// </summary>
        private static string GetRangeText(Range range)
        {
            string rangeValue = "";
            if (range.Value is object[,] x)
            {
                rangeValue = x.Cast<object>()
                    .ToList()
                    .Select(item => item?.ToString())
                    .Aggregate((current, next) => current + Environment.NewLine + next);
            }
            else
            {
                rangeValue = range.Worksheet.Cells[range.FirstRow, range.FirstColumn]?.StringValue ?? string.Empty;
            }

            return rangeValue;
        }

        /// <summary>
        /// The text body is a flat list in which each TextParagraph is followed by its FontSetting
        /// runs. The result maps each paragraph to the runs up to the next paragraph, and a
        /// paragraph with no runs maps to an empty list.
        /// </summary>
        private Dictionary<TextParagraph, List<FontSetting>> GetTextBoxParagraphSettingsMap(TextBox textBox)
        {
            Dictionary<TextParagraph, List<FontSetting>> map = new();

            TextParagraph currentParagraph = null;
            var currentParagraphFontSettings = new List<FontSetting>();
            for (int textBoxIndex = 0; textBoxIndex < textBox.TextBody.Count; textBoxIndex++)
            {
                var item = textBox.TextBody[textBoxIndex];
                if (item is TextParagraph p)
                {
                    currentParagraph = p;
                    currentParagraphFontSettings = new List<FontSetting>();
                }
                else
                {
                    currentParagraphFontSettings.Add(item);
                }

                // The list is stored when the next item starts a new paragraph or when the body
                // ends, so each paragraph's complete run list is stored once.
                if (textBoxIndex + 1 >= textBox.TextBody.Count || textBox.TextBody[textBoxIndex + 1] is TextParagraph)
                    map.TryAdd(currentParagraph, currentParagraphFontSettings);
            }

            return map;
        }

        /// <summary>
        /// Builds one unformatted portion per font run, taking the text from the run's start and
        /// length within the whole body text with newlines removed.
        /// </summary>
        private IParagraph GetParagraphFromTextBoxText(string text, List<FontSetting> fontSettings)
        {
            Paragraph paragraph = new Paragraph();

            foreach (var textBoxFontSetting in fontSettings)
            {
                var textBoxPortionText = text.Substring(textBoxFontSetting.StartIndex,
                    textBoxFontSetting.Length).Replace("\n", "");

                paragraph.Portions.Add(new Portion()
                {
                    Text = textBoxPortionText
                });
            }

            return paragraph;
        }

        /// <summary>
        /// Portion i is formatted from run i, which matches the order built by
        /// GetParagraphFromTextBoxText. Paragraph margins, indent and bullet are copied inside the
        /// loop, so a paragraph with no runs gets none of them.
        /// </summary>
        private void ApplyTextBoxFormattingToShape(IParagraph shapeParagraph, TextParagraph sourceParagraph, List<FontSetting> sourceFontSettings)
        {
            for (int fontIndex = 0; fontIndex < sourceFontSettings.Count; fontIndex++)
            {
                var shapeTextFrameFont = shapeParagraph.Portions[fontIndex];
                var sourceFont = sourceFontSettings[fontIndex];

                shapeTextFrameFont.PortionFormat.LatinFont = new FontData(sourceFont.Font.Name);
                shapeTextFrameFont.PortionFormat.FontHeight = (float)sourceFont.Font.Size;
                // Bold and italic are only switched on. Underline is mapped by enum name, and a
                // name the Slides enum lacks becomes None.
                shapeTextFrameFont.PortionFormat.FontBold = sourceFont.Font.IsBold ? NullableBool.True : shapeTextFrameFont.PortionFormat.FontBold;
                shapeTextFrameFont.PortionFormat.FontItalic = sourceFont.Font.IsItalic ? NullableBool.True : shapeTextFrameFont.PortionFormat.FontItalic;
                shapeTextFrameFont.PortionFormat.FontUnderline = Enum.TryParse<TextUnderlineType>(sourceFont.Font.Underline.ToString(), out var underlineType) ? underlineType : TextUnderlineType.None;
                // Escapement is a percentage: subscript lowers text by 25 and superscript raises
                // it by 30. Only numbered and symbol bullets carry over, and every other bullet
                // type becomes none.
                shapeTextFrameFont.PortionFormat.Escapement = sourceFont.Font.IsSubscript ? -25 : sourceFont.Font.IsSuperscript ? 30 : 0;
                shapeTextFrameFont.PortionFormat.FillFormat.FillType = FillType.Solid;
                shapeTextFrameFont.PortionFormat.FillFormat.SolidFillColor.Color = sourceFont.Font.Color;

                shapeParagraph.ParagraphFormat.MarginLeft = (float)sourceParagraph.LeftMargin;
                shapeParagraph.ParagraphFormat.MarginRight = (float)sourceParagraph.RightMargin;
                shapeParagraph.ParagraphFormat.Indent = (float)sourceParagraph.FirstLineIndent;
                shapeParagraph.ParagraphFormat.Bullet.Type = sourceParagraph.Bullet.Type switch
                {
                    Aspose.Cells.Drawing.Texts.BulletType.Numbered => BulletType.Numbered,
                    Aspose.Cells.Drawing.Texts.BulletType.Symbol => BulletType.Symbol,
                    _ => BulletType.None,
                };
            }
        }
        
    }
}
