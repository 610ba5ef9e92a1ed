/*
 * Describes one file or folder entry: its name, path, MIME type, optional size, UTC timestamps and
 * extra string properties.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Storage;

public class StorageItem
{
    /// <summary>
    /// Starts as an empty dictionary, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, string> FileProperties { get; set; } = new();
    public bool IsFolder { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string MimeType { get; set; }
    public long? Size { get; set; }
    public bool HasSubFolders { get; set; }
    public DateTime DateCreatedUtc { get; set; }
    public DateTime DateModifiedUtc { get; set; }
}
