using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Zip;

/// <summary>
/// Defines a service that creates ZIP files from collections of <see cref="ISendFile"/> objects.
/// </summary>
/// <remarks>
/// Implementations of this interface are responsible for compressing one or more files
/// provided by plugins into a single ZIP archive. This service is typically used by
/// distribution components that need to bundle multiple output files before sending
/// or attaching them to a notification.
/// </remarks>
public interface IZipService
{
    /// <summary>
    /// File extension used for archives produced by ZipFiles.
    /// </summary>
    string Extension { get; }
    
    /// <summary>
    /// Creates a ZIP archive from the specified list of files.
    /// </summary>
    /// <param name="zipFiles">The collection of <see cref="ISendFile"/> objects to include in the archive.</param>
    /// <returns>
    /// A <see cref="MemoryStream"/> containing the ZIP archive data.
    /// </returns>
    MemoryStream ZipFiles(List<ISendFile> zipFiles);
}
