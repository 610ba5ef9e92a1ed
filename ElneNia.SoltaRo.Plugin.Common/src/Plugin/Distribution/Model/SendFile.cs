using System.IO;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

/// <summary>
/// One file handed to the distributors: its name, its content and its kind.
/// </summary>
public class SendFile : ISendFile
{
    public string OutputFileName { get; set; }
    public Stream SourceStream { get; set; }
    public JobStepOutputFileType FileType { get; set; }

    /// <summary>
    /// The kind of a file by its extension; an unknown extension gives None.
    /// </summary>
    public static JobStepOutputFileType GetFileType(string filename)
    {
        return Path.GetExtension(filename ?? string.Empty).ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" or ".xls" => JobStepOutputFileType.Excel,
            ".pdf" => JobStepOutputFileType.PDF,
            ".htm" or ".html" => JobStepOutputFileType.HTML,
            ".docx" or ".doc" => JobStepOutputFileType.Word,
            ".pptx" or ".ppt" => JobStepOutputFileType.PowerPoint,
            ".csv" => JobStepOutputFileType.CSV,
            _ => JobStepOutputFileType.None
        };
    }

    public override string ToString() => OutputFileName;
}
