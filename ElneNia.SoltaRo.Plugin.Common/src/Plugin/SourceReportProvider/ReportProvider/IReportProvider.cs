using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;

/// <summary>
/// Contract for one configured report storage instance. Capability queries let callers decide which
/// file and folder operations to offer before calling them.
/// </summary>
public interface IReportProvider
{
    /// <summary>
    /// fetch the file management capabilities of the provider instance
    /// </summary>
    FileManagementCapabilities GetFileManagementCapabilities();

    /// <summary>
    /// fetch the storage management capabilities of the provider instance
    /// </summary>
    FileManagementCapabilities GetProviderStorageCapabilities();

    /// <summary>
    /// the configuration settings for the provider instance
    /// </summary>
    ISourceReportProviderSettings Settings { get; }


    /// <summary>
    /// loads the report using the application excel library
    /// </summary>
    /// <param name="streamFactory"></param>
    /// <param name="fileDescriptor"></param>
    /// <exception cref="ReportProviderLoadReportException"></exception>
    Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor);

    /// <summary>
    /// loads the report via the cells library
    /// </summary>
    /// <param name="streamFactory"></param>
    /// <param name="fileDescriptor"></param>
    /// <exception cref="ReportProviderLoadReportException"></exception>
    Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor);


    /// <summary>
    /// will verify if the report file can be loaded and throws an exception on error
    /// </summary>
    Task VerifyReport(SourceFileDescriptor fileDescriptor);

    /// <summary>
    /// returns the network or physical path to a source file that can be opened on the server running the soltaro server with modify rights
    /// </summary>
    /// <param name="fileDescriptor"></param>
    string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor);

    /// <summary>
    /// tests the connection of the source report provider
    /// </summary>
    /// <exception cref="ReportProviderConnectionFailedException"></exception>
    Task TestConnection();

    /// <summary>
    /// fetch the report folders within the given report folder
    /// </summary>
    /// <param name="reportFolder">if null, fetches the folders at the base of the provider instance</param>
    /// <returns>the list of folders within the given folder</returns>
    /// <exception cref="ReportProviderConnectionFailedException">Error on connection</exception>
    Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null);

    /// <summary>
    /// fetch the report files within the given report folder
    /// </summary>
    /// <param name="reportFolder">if null, fetches the files at the base of the provider instance</param>
    /// <returns>the list of report files within the given folder</returns>
    /// <exception cref="ReportProviderConnectionFailedException">Error on connection</exception>
    Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null);


    /// <summary>
    /// upload a new file with the given file name to the given parent report folder
    /// </summary>
    Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream);

    /// <summary>
    /// delete the given report file from the given parent report folder
    /// </summary>
    Task DeleteFile(ReportFile reportFile);
    /// <summary>
    /// rename the given report file in the given parent report folder
    /// </summary>
    Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName);

    /// <summary>
    /// create a new folder with the given name in the given parent folder
    /// </summary>
    Task CreateFolder(ReportFolder reportFolder, string newFolderName);

    /// <summary>
    /// delete the given report folder from the given parent folder
    /// </summary>
    Task DeleteFolder(ReportFolder reportFolder);
    /// <summary>
    /// rename the given report folder in the given parent folder
    /// </summary>
    Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName);
}
