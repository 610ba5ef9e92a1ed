/*
 * Documentation title, URL and text that a sidebar can show.
 */
namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;

public interface ISideBarHelp
{
    string DocumentationTitle { get; }
    string DocumentationUrl { get; }
    string Documentation { get; }
}
