/*
 * Turns an Excel file into burst sets. The first sheet's first row becomes the headers, and every
 * later row up to the last data row becomes a list of cell strings. Both are handed to
 * JobBurstSqlMetadata.ToBurstSets together with the value delimiter and the contact service.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Burst sets read from the first sheet of an Excel file: the first row names the job parameters
  /// (and an optional "Contact" column), each further row is one burst set.
  /// </summary>
  public class JobBurstExcelMetadata : ISerializableType
  {
    public string SerializedName => "JobBurstExcelMetadata";
    public SourceFileDescriptor? ExcelFile { get; set; }
    public string? ValueDelimiter { get; set; }

    public async Task<List<SaveBurstSetModel>> GetBurstSets(ISourceReportService sourceReportService, IContactService contactService, IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
      // With no file there are no burst sets, rather than an error.
      if (ExcelFile == null)
        return new List<SaveBurstSetModel>();

      // The factory is disposed when the method returns, after the cells have been read into
      // strings.
      using var streamFactory = new StreamFactory();
      var load = await sourceReportService.GetReportProvider(ExcelFile.ProviderInstanceId, pluginServiceProviderHost)
        .LoadReport(streamFactory, ExcelFile);
      var cells = AsposeUtils.LoadWorkbook(load.Stream).Worksheets[0].Cells;
      var columns = Enumerable.Range(0, cells.MaxDataColumn + 1).ToList();
      var headers = columns.Select(c => cells[0, c].StringValue).ToList();
      // Rows run from 1 to MaxDataRow: with MaxDataRow 3 that is rows 1, 2 and 3, and a sheet with
      // only the header row gives none.
      var rows = Enumerable.Range(1, Math.Max(0, cells.MaxDataRow)).Select(r => columns.Select(c => cells[r, c].StringValue).ToList());
      return JobBurstSqlMetadata.ToBurstSets(headers, rows, ValueDelimiter, contactService);
    }
  }
}
