/*
 * Option holders for header text, a header image path and footer numbering, with no behaviour of
 * their own.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;

public class FooterNumberingOptions
{
}

public class HeaderFooterOptions
{
    public string HeaderText;
    public HeaderImage HeaderImage;
    public FooterNumberingOptions Options;
}

public class HeaderImage
{
    public string Path;
}
