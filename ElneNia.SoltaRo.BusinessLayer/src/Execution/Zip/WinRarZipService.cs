/*
 * Builds a RAR archive. Each file is written into a fresh temp folder, the external WinRAR tool is
 * run on those paths, and the resulting archive is loaded into a memory stream.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.IO;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Zip;

public class WinRarZipService : IZipService
{
    private readonly string _winRarPath;
    private readonly StreamFactory _streamFactory;
    private readonly TempFileService _tempFileService;

    public WinRarZipService(string winRarPath, StreamFactory streamFactory, TempFileService tempFileService)
    {
        _winRarPath = winRarPath;
        _streamFactory = streamFactory;
        _tempFileService = tempFileService;
    }

    public MemoryStream ZipFiles(List<ISendFile> zipFiles)
    {
        var outputFile = _tempFileService.CreateTempFile(".rar");
        var tempFolder = _tempFileService.CreateTempFolder();
        var tempFiles = new List<string>();
        foreach (var zipFile in zipFiles)
        {
            // OutputFileName becomes the file name in the temp folder, so two inputs with the same
            // name are written to the same path.
            var outputFile1 = Path.Combine(tempFolder, zipFile.OutputFileName);
            tempFiles.Add(outputFile1);
            zipFile.SourceStream.SaveToFile(outputFile1);
        }
        ZipUtils.RarFiles(_winRarPath, outputFile, tempFiles);
        var ms = _streamFactory.CreateStream();
        ms.LoadFromFile(outputFile);
        // Cleanup errors are swallowed, so the archive already loaded into ms is still returned.
        try
        {
            tempFiles.ForEach(File.Delete);
            File.Delete(outputFile);
        }
        catch
        {
            // ignored
        }
        return ms;
    }

    public string Extension => ".rar";
}
