/*
 * Describes one produced file: its title, its type, page counts per report sheet, and a content
 * stream that JSON serialization skips.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class OutputFile
{
    private Stream _outStream;

    public string Title { get; set; }

    public JobStepOutputFileType FileType { get; set; }
    
    public List<PrintPageInfo> PageInfos { get; set; }

    [JsonIgnore]
    public Stream OutputFileStream
    {
        // Each read passes the stream through Rewind before returning it; when no stream has been
        // set, the getter returns null.
        get => ResetStream();
        set => _outStream = value;
    }

    private Stream ResetStream()
    {
        _outStream?.Rewind();

        return _outStream;
    }
}

/// <summary>
/// Page count for one sheet of one report.
/// </summary>
public class PrintPageInfo
{
    public string ReportName { get; set; }
    
    public string SheetName { get; set; }
    
    public int NumberOfPages { get; set; }
}
