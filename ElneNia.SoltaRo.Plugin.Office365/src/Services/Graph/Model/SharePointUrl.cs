/*
 * Builds the absolute URL and server-relative path forms of a SharePoint site, folder and file.
 * One constructor joins a server URL with a folder name. The other takes the folder URL itself and
 * derives the site root from its leading path segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph.Model;

public class SharePointUrl
{
    public string FileName { get; }
    public string FolderPath { get; }
    public string SiteUrl { get; }
    public string FolderUrl { get; }
    public string FileUri { get; }
    public string FilePath { get; }
    public List<string> Segments { get; }

    public SharePointUrl(string server, string outputFolder, string fileName)
    {
        var url = new Uri(server);
        var suffix = url.AbsolutePath.EndsWith("/") ? string.Empty : "/";
        SiteUrl = $"{url.AbsoluteUri}{suffix}";
        outputFolder = outputFolder.TrimEnd('/').TrimStart('/') + "/";
        FolderUrl = $"{url.AbsoluteUri}{suffix}{outputFolder}";
        FileUri = $"{FolderUrl}{fileName.TrimEnd('/').TrimStart('/')}";
        FileName = fileName;
        FolderPath = $"{url.AbsolutePath}{suffix}{outputFolder}";
        FilePath = $"{FolderPath}{FileName}";
    }

    public SharePointUrl(string outputUrl, string fileName)
    {
        var url = new Uri(outputUrl);
        var suffix = url.AbsolutePath.EndsWith("/") ? string.Empty : "/";
        var isSubSite = url.Segments.Length > 2 &&
            new[] { "sites/", "teams/", "personal/" }.Contains(url.Segments[1], StringComparer.OrdinalIgnoreCase);
        SiteUrl = isSubSite
            ? $"{url.Scheme}://{url.Host}/{url.Segments[1]}{url.Segments[2]}"
            : $"{url.Scheme}://{url.Host}/";
        FolderUrl = $"{url.AbsoluteUri}{suffix}";
        FileUri = $"{FolderUrl}{fileName.TrimEnd('/').TrimStart('/')}";
        FileName = fileName;
        FolderPath = $"{url.AbsolutePath}{suffix}";
        FilePath = $"{FolderPath}{FileName}";
        Segments = url.Segments.ToList();
    }
}
