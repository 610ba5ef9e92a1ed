/*
 * Shapes the JSON response that lists applications: a type, a list of application entries and a
 * list of links, each entry giving name, types, storage, server URLs and mode flags.
 */
namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetApplications;

public class Application
{
    public string Name { get; set; }
    public string Type { get; set; }
    public string AppType { get; set; }
    public bool Unicode { get; set; }
    public bool AdminMode { get; set; }
    public string WebBotDetails { get; set; }
    public string WorkspaceServerUrl { get; set; }
    public string AppStorage { get; set; }
    public string HelpServerUrl { get; set; }
    public bool DPEnabled { get; set; }
}

public class GetApplicationsResponse
{
    public string Type { get; set; }
    public List<Application> Items { get; set; }
    /// <summary>
    /// This Link carries only Rel, Href and Action.
    /// </summary>
    public List<Link> Links { get; set; }
}

public class Link
{
    public string Rel { get; set; }
    public string Href { get; set; }
    public string Action { get; set; }
}
