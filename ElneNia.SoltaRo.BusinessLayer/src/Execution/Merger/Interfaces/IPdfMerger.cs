/*
 * Merges PDF streams into one stream named by bookName, with optional pagination, cover page and
 * bookmark outlines.
 */
using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Interfaces;

public interface IPdfMerger
{
    Stream MergeDocuments(string bookName, List<Stream> pdfStreamsToMerge, bool paginate, bool coverPage, List<BookmarkOutline> outlines);
}
