namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// A file as a report provider lists it: its descriptor plus name, size and dates.
/// </summary>
public class ReportFile : SourceFileDescriptor
{
	public string Name { get; set; }
	public long Size { get; set; }
	public DateTime DateCreatedUtc { get; set; }
	public DateTime DateModifiedUtc { get; set; }
	/// <summary>
	/// The MIME type by the file name's extension, for the download of the report.
	/// </summary>
	public string MimeType => ElneNia.Utils.Static.ContentTypeUtil.Instance.GetMimeType(Filename);
}
