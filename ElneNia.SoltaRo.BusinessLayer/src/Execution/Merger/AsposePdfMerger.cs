/*
 * Merges a list of PDF streams into one PDF, with an optional generated contents page, a rebuilt
 * bookmark tree and optional page numbers. MergeDocuments starts from an empty document or from
 * the contents page, then appends each input in list order. Bookmarks are rebuilt afterwards from
 * the BookmarkOutline tree and shifted by the number of contents pages. Page stamping shares one
 * lock per merger instance, and the result comes back as a rewound stream.
 */
using Telerik.Windows.Documents.Flow.Model.Editing;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Telerik.Windows.Documents.Flow.FormatProviders.Pdf;
using Telerik.Windows.Documents.Flow.Model.Styles;
using Aspose.Pdf;
using Aspose.Pdf.Facades;
using Telerik.Windows.Documents.Flow.Model;
using Stamp = Aspose.Pdf.Stamp;
using TabStop = Telerik.Windows.Documents.Flow.Model.Styles.TabStop;
using TabStopType = Telerik.Windows.Documents.Flow.Model.Styles.TabStopType;
using TabStopLeader = Telerik.Windows.Documents.Flow.Model.Styles.TabStopLeader;
using TabStopCollection = Telerik.Windows.Documents.Flow.Model.Styles.TabStopCollection;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Merger;

public class AsposePdfMerger : IPdfMerger
{
    private readonly StreamFactory _streamFactory;
    private readonly ILogger _logger;
    private const float PointsToInch = 72;
    private readonly object _locker = new object();

    public AsposePdfMerger(StreamFactory streamFactory, ILogger  logger)
    {
        var aposeLicense = new License();
        aposeLicense.SetLicense(@"Aspose.Cells.lic");
        _streamFactory = streamFactory;
        _logger = logger;
    }

    public Stream MergeDocuments(string bookName, List<Stream> pdfStreamsToMerge, bool paginate, bool coverPage,
        List<BookmarkOutline> outlines)
    {
        if (pdfStreamsToMerge == null)
        {
            throw new ArgumentNullException("listToMerge", "Cannot be null.");
        }

        if (!pdfStreamsToMerge.Any())
        {
            throw new ArgumentException("There were no items in the merge list.");
        }

        Document document = new Document();
        int tocPageOffset = 0;
        // The contents page is built twice: the first pass only counts its pages, and the second
        // writes entries whose numbers are shifted by that count. For example, a two-page contents
        // page makes a bookmark on input page 1 print as page 3.
        if (coverPage)
        {
            try
            {
                Stream tocStream = _streamFactory.CreateStream();
                CreateTOC(tocStream, bookName, outlines);
                tocStream.Rewind();
                using (Document doc = new Document(tocStream))
                {
                    tocPageOffset = doc.Pages.Count;
                    tocStream = _streamFactory.CreateStream();
                    CreateTOC(tocStream, bookName, outlines, tocPageOffset);
                    tocStream.Rewind();
                    document = new Document(tocStream);
                }
            }
            catch (Exception e)
            {
                // If the contents page fails, the merge goes on without it and the offset returns to
                // zero.
                tocPageOffset = 0;
                _logger.LogWarning(e,"Error creating TOC.");
            }
        }

        // Each input goes after everything merged so far, and a failure here is not caught, so it
        // ends the whole merge.
        foreach (Stream file in pdfStreamsToMerge)
        {
            document = MergeDocument(document, file);
        }

        //To Remove All Outline
        document.Outlines.Clear();

        // Outlines carried over from the inputs are dropped. Each top-level BookmarkOutline
        // becomes a new expanded root bookmark whose targets sit past the contents pages.
        foreach (BookmarkOutline o in outlines)
        {
            var child = RecurseOutline(document, o,null,tocPageOffset);
            child.Open = true;
            document.Outlines.Add(child);
        }

        if (paginate)
        {
            // The lock belongs to this instance, so concurrent merges through the same merger
            // stamp pages one at a time.
            lock (_locker)
            {
                foreach (Page page in document.Pages)
                {
                    // The number is placed at the page height minus 18 and half the width; on a
                    // 612 by 792 page that is X 306, Y 774. A page that fails is logged and
                    // skipped, so the other pages still get numbers.
                    double YCord = page.PageInfo.Height - 18;
                    double pageWidth = page.PageInfo.Width;
                    double XCord = pageWidth / 2;
                    try
                    {
                        // Создание объекта PageNumberStamp
                        page.AddStamp(new PageNumberStamp
                        {
                            XIndent = XCord,
                            YIndent = YCord
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Aspose failed to add page number");
                    }
                }
            }
        }

        // Opens the result with the bookmark panel shown.
        document.PageMode = PageMode.UseOutlines;
        return DrawDocument(document);
    }

    /// <summary>
    /// Saves both documents to new streams, concatenates them with PdfFileEditor into a third
    /// stream and reloads it, so each call returns a new Document. Format and password errors are
    /// rethrown with a message naming the input.
    /// </summary>
    private Document MergeDocument(Document document, Document pdfDocument)
    {
        try
        {
            MemoryStream stream1 = _streamFactory.CreateStream();

            var cat = new PdfFileEditor();
            cat.Concatenate(DrawDocument(document), DrawDocument(pdfDocument), stream1);
            stream1.Rewind();

            return new Document(stream1);
        }
        catch (InvalidPdfFileFormatException ex)
        {
            throw new Exception("Could not merge documents. The file " + pdfDocument + " appears to be corrupt", ex);
        }
        catch (InvalidPasswordException ex)
        {
            throw new Exception("Could not merge documents. Cannot access file " + pdfDocument + ".", ex);
        }
        catch (Exception)
        {
            throw;
        }
    }

    private Document MergeDocument(Document document, Stream fileToMerge)
    {
        // Rewinding lets a stream left at its end by earlier reads still load from its first byte.
        fileToMerge.Rewind();
        Document doc = new Document(fileToMerge);
        return MergeDocument(document, doc);
    }


    /// <summary>
    /// Saves to a new factory stream and rewinds it for reading; Aspose save errors are wrapped
    /// with the document title.
    /// </summary>
    private Stream DrawDocument(Document document)
    {
        try
        {
            MemoryStream layoutStream = _streamFactory.CreateStream();

            document.Save(layoutStream);
            layoutStream.Rewind();

            return layoutStream; 
        }
        catch (Aspose.Pdf.PdfException ex)
        {
            throw new Exception("Could not merge documents. An error occurred while creating the file " + document.Info.Title, ex);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// An item whose page number exceeds the page count gets an empty bookmark, and its children
    /// are skipped. Otherwise the target is the item's page plus the contents offset, at the page's
    /// top-left. With a null parent the new bookmark is returned; otherwise it is added under the
    /// parent and the parent is returned, which recursive calls ignore.
    /// </summary>
    private static Aspose.Pdf.OutlineItemCollection RecurseOutline(Document document, BookmarkOutline item, Aspose.Pdf.OutlineItemCollection parentOutline, int tocPageOffset)
    {
        if (item.PageNumber > document.Pages.Count)
        {
            return new Aspose.Pdf.OutlineItemCollection(document.Outlines);
        }

        OutlineItemCollection outline = new Aspose.Pdf.OutlineItemCollection(document.Outlines);

        outline.Title = item.Title ?? string.Empty;
        outline.Open = true;
        int pageNumber = item.PageNumber + tocPageOffset;
        outline.Destination = new Aspose.Pdf.Annotations.XYZExplicitDestination(pageNumber, 0, document.Pages[pageNumber].MediaBox.Height, 0);

        if (parentOutline != null)
        {
            parentOutline.Open = true;
            parentOutline.Add(outline);
        }

        foreach (BookmarkOutline child in item.Children)
        {
            RecurseOutline(document, child, outline,tocPageOffset);
        }

        return parentOutline ?? outline;
    }

    /// <summary>
    /// Renders the contents page with Telerik's flow model and exports it as PDF to outputStream:
    /// the book name at size 30, a heading at 20, then one size-16 line per bookmark at 1.5 line
    /// spacing.
    /// </summary>
    public void CreateTOC(Stream outputStream, string bookName, List<BookmarkOutline> outlines, int tocPageOffset = 0)
    {
        RadFlowDocument radFlowDocument = new RadFlowDocument();
        RadFlowDocumentEditor editor = new RadFlowDocumentEditor(radFlowDocument);

        editor.CharacterFormatting.FontSize.LocalValue = 30;
        editor.InsertText(bookName + "\n\n");

        editor.CharacterFormatting.FontSize.LocalValue = 20;
        editor.ParagraphFormatting.SpacingAfter.LocalValue = 0;
        editor.InsertParagraph();


        editor.InsertText("Table of Contents\n");
        editor.CharacterFormatting.FontSize.LocalValue = 16;
        editor.ParagraphFormatting.LineSpacing.LocalValue = 1.5;
        // A right-aligned tab with a dot leader lines up the page number written after each
        // title's tab character and fills the gap with dots.
        TabStop tabStop = new TabStop(576D, TabStopType.Right, TabStopLeader.Dot);
        TabStopCollection collection = new TabStopCollection();
        collection = collection.Insert(tabStop);
        editor.ParagraphFormatting.TabStops.LocalValue = collection;
        editor.InsertParagraph();
        foreach (BookmarkOutline outline in outlines)
        {
            RecurseOutline(editor, outline,0, tocPageOffset);
        }

        new PdfFormatProvider().Export(radFlowDocument, outputStream);

    }

    /// <summary>
    /// Indents four spaces per depth level, so a grandchild of a root entry starts with eight
    /// spaces.
    /// </summary>
    private static void RecurseOutline(RadFlowDocumentEditor editor, BookmarkOutline item, int depth, int tocPageOffset)
    {
        editor.InsertLine(new string(' ', depth*4) + item.Title + "\t" + (item.PageNumber + tocPageOffset));
        foreach(BookmarkOutline child in item.Children)
        {
            RecurseOutline(editor, child, depth+1, tocPageOffset);
        }
    }
}
