/*
 * Two plain data-transfer shapes describe entries in an application folder tree. One holds a
 * file's metadata and size, and the other holds a folder or item with its child folder count.
 * Neither has any logic.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.Model;

public class AppFileDto
{
    public string SystemName { get; set; }
    public string? ParentPath { get; set; }
    public string? Id { get; set; }
    public string FileName { get; set; }
    public bool IsPublic { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// An offset keeps the time's UTC offset with it, which a bare DateTime would not.
    /// </summary>
    public DateTimeOffset LastUpdated { get; set; }
    public string InternalId { get; set; }
    public string InternalName { get; set; }
    public int Size { get; set; }
}

public class AppFolderItemDto
{
    public string Id { get; set; }
    public string SystemName { get; set; }
    public string? ParentPath { get; set; }
    public string FolderOrItemName { get; set; }
    public int ChildFolderCount { get; set; }
    public bool IsPublic { get; set; }
}
