/*
 * Saved report: identity, name, source file descriptor and its worksheets. Worksheets has no
 * initializer and is null until assigned.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveReportModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<SaveWorksheetModel> Worksheets { get; set; }
    public SourceFileDescriptor File { get; set; }
}
