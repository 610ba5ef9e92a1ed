/*
 * Exposes asynchronous file and folder operations over string paths, returning AppFolderItemDto
 * and AppFileDto results and file contents as a Stream.
 */
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.Model;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.ApplicationFolders;

public interface IApplicationFolderService
{
    Task<List<AppFolderItemDto>> GetFoldersAtPath(string path);

    Task<List<AppFileDto>> GetFilesAtPath(string path);

    Task<AppFileDto> GetFileAtPath(string filePath);

    Task<Stream> GetFileContentsAtPath(string filePath);

    Task AddFile(string path, string fileName, Stream stream);

    /// <summary>
    /// Renames take the containing path and the current name separately, while DeleteFile takes one
    /// full file path.
    /// </summary>
    Task RenameFile(string path, string currentName, string newName);

    Task DeleteFile(string filePath);

    Task AddFolder(string path, string newFolderName);

    Task RenameFolder(string path, string currentName, string newName);

    Task DeleteFolder(string path);
}
