/*
 * Packs the given files into a zip archive held in a factory-made memory stream and returns that
 * stream rewound to its start.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Zip;

public class NativeZipService : IZipService
{
    private readonly StreamFactory _streamFactory;

    public NativeZipService(StreamFactory streamFactory)
    {
        _streamFactory = streamFactory;
    }

    public MemoryStream ZipFiles(List<ISendFile> zipFiles)
    {
        var ms = _streamFactory.CreateStream();
        // leaveOpen true keeps the stream usable once the archive is disposed, and that disposal
        // writes the finished archive before the rewind.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var zipFile in zipFiles)
                zip.ZipStream(zipFile.OutputFileName, zipFile.SourceStream);
        }

        ms.Flush();
        ms.Seek(0, SeekOrigin.Begin);
        return ms;
    }

    public string Extension => ".zip";
}
