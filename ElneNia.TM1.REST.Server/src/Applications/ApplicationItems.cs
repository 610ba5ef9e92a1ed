/*
 * Turns entries and documents read from the application tree into read-only objects that remember
 * the path of their parent folder. Each type builds Path the same way, and a null entry or
 * document leaves names and ids null and counts at zero instead of throwing.
 */
using System;
using System.Globalization;
using ElneNia.TM1.REST.Server.Applications.Dto;

namespace ElneNia.TM1.REST.Server.Applications;

/// <summary>
///     A folder of the application tree.
/// </summary>
public class ApplicationFolder
{
    public ApplicationFolder(string parentPath, AppEntryDto entry)
    {
        // A null parent path is stored as "", which Path treats as the root.
        ParentPath = parentPath ?? "";
        Id = entry?.ID;
        Name = entry?.Name;
        // Taken from the entry's ContentsCount; 0 when the entry or the count is missing.
        SubfolderCount = entry?.ContentsCount ?? 0;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentPath { get; }
    public int SubfolderCount { get; }
    /// <summary>
    /// Parent "Planning/Sales" with name "Q1" gives "Planning/Sales/Q1"; at the root, with parent
    /// "", the path is just "Q1".
    /// </summary>
    public string Path => string.IsNullOrEmpty(ParentPath) ? Name : ParentPath + "/" + Name;
}

/// <summary>
///     A reference to a document in the application tree.
/// </summary>
public class ApplicationDocumentReference
{
    public ApplicationDocumentReference(string parentPath, AppEntryDto entry)
    {
        ParentPath = parentPath ?? "";
        Id = entry?.ID;
        Name = entry?.Name;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentPath { get; }
    public string Path => string.IsNullOrEmpty(ParentPath) ? Name : ParentPath + "/" + Name;
}

/// <summary>
///     A document reference of the application tree with the properties of its document.
/// </summary>
public class ApplicationDocument
{
    public ApplicationDocument(string parentPath, AppDocumentDto document)
    {
        ParentPath = parentPath ?? "";
        Id = document?.ID;
        Name = document?.Name;
        // Id and Name describe the reference in the tree, while the Internal values come from the
        // nested Document it points to.
        InternalId = document?.Document?.ID;
        InternalName = document?.Document?.Name;
        ContentType = document?.Document?.ContentType;
        Size = document?.Document?.Size ?? 0;
        // The text is read with the invariant culture, a time without an offset is taken as UTC,
        // and a missing or unreadable time gives DateTimeOffset.MinValue.
        LastUpdated = DateTimeOffset.TryParse(document?.Document?.LastUpdated, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var updated) ? updated : DateTimeOffset.MinValue;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentPath { get; }
    public string InternalId { get; }
    public string InternalName { get; }
    public string ContentType { get; }
    public int Size { get; }
    public DateTimeOffset LastUpdated { get; }
    public string Path => string.IsNullOrEmpty(ParentPath) ? Name : ParentPath + "/" + Name;
}
