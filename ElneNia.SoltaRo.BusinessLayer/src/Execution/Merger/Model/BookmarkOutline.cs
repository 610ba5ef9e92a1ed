/*
 * Builds a two-level bookmark tree for a merged PDF from per-sheet page counts, under a single
 * root that takes the caller's name and starts on page 1.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;

public class BookmarkOutline
{
    public string Title { get; set; }
    public int PageNumber { get; set; }

    public static List<BookmarkOutline> GenerateOutline(string rootName, List<PrintPageInfo> printPageInfo)
    {
        //Create root
        return new List<BookmarkOutline>
        {
            new BookmarkOutline
            {
                Title = rootName,
                PageNumber = 1,
                Children = GenerateOutlineChildren(printPageInfo)
            }
        };
    }

    /// <summary>
    /// Consecutive entries with the same report name share one report bookmark, and each sheet
    /// bookmark starts at the running page total. For example, A/S1 with 2 pages, A/S2 with 1 and
    /// B/S1 with 3 give A on page 1 with S1 on 1 and S2 on 3, then B on page 4. A report name that
    /// comes back after another report starts a new bookmark.
    /// </summary>
    private static List<BookmarkOutline> GenerateOutlineChildren(List<PrintPageInfo> printPageInfo)
    {
        var children = new List<BookmarkOutline>();

        int currentPage = 1;
        BookmarkOutline currentReport = null;
        foreach (var pageInfo in printPageInfo)
        {
            if (currentReport == null || currentReport.Title != pageInfo.ReportName)
            {
                currentReport = new BookmarkOutline
                {
                    Title = pageInfo.ReportName,
                    PageNumber = currentPage
                };

                children.Add(currentReport);
            }

            currentReport.Children.Add(new BookmarkOutline
            {
                Title = pageInfo.SheetName,
                PageNumber = currentPage
            });

            currentPage += pageInfo.NumberOfPages;
        }

        //Clean up reports with no sheets
        foreach (BookmarkOutline child in children.ToList())
        {
            if (child.Children.Count == 0)
            {
                child.Children.Remove(child);
            }
        }


        return children;
    }

    public List<BookmarkOutline> Children { get; set; } = new List<BookmarkOutline>();
}
