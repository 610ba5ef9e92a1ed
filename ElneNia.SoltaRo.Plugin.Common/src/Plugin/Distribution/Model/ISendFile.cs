/*
 * A file to send: its output name, source stream and output file type.
 */
using System.IO;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model
{
    public interface ISendFile
    {
        string OutputFileName { get; }
        Stream SourceStream { get; }
        JobStepOutputFileType FileType { get; set; }
    }
}
