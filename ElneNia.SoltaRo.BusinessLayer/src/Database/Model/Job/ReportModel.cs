/*
 * Holds one source report in a job, with its file descriptor and the worksheets it exposes. Create
 * and RepointReport both end in ReloadFile, which rebuilds the worksheet list from the current
 * source while keeping the settings of worksheets that already existed. Loading from a saved model
 * rebuilds WorksheetModel objects that point back to this report, and ToSaveModel produces the
 * saved form again.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System.IO;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job
{
  public class ReportModel
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public SourceFileDescriptor File { get; set; }
    public IReadOnlyCollection<WorksheetModel> Worksheets { get; set; }

    public ReportModel(SaveReportModel model)
    {
      Id = model.Id;
      Name = model.Name;
      File = model.File;
      // A saved report with no worksheet list loads with an empty list rather than null.
      Worksheets = model.Worksheets?.Select(x => new WorksheetModel(this, x)).ToList() ?? new List<WorksheetModel>();
    }

    public static async Task<ReportModel> Create
    (
      ReportFile reportFile,
      ISourceReportService sourceReportService,
      IPluginServiceProviderHostRw pluginServiceProviderHost
    )
    {
      // The id is assigned before ReloadFile because the worksheets built there take it as their
      // ReportId.
      var result = new ReportModel
      {
        Id = Utility.CreateId(),
        Name = reportFile.Name,
        File = new SourceFileDescriptor(reportFile)
      };

      await result.ReloadFile(sourceReportService, pluginServiceProviderHost);

      return result;
    }

    private ReportModel()
    {
    }

    public async Task RepointReport
    (
      ReportFile reportFile,
      ISourceReportService sourceReportService,
      IPluginServiceProviderHostRw pluginServiceProviderHost
    )
    {
      // The name follows the new file only while it still equals the old file name without
      // extension; a report the user renamed keeps its own name.
      var oldFilename = Path.GetFileNameWithoutExtension(File.Filename);
      File = new SourceFileDescriptor(reportFile);
      if(oldFilename == Name)
      {
        // Keep name in sync if it hasnt been changed
        Name = reportFile.Name;
      }
      await ReloadFile(sourceReportService, pluginServiceProviderHost);
    }

    public async Task ReloadFile
    (
      ISourceReportService sourceReportService,
      IPluginServiceProviderHostRw pluginServiceProviderHost
    )
    {
      List<WorksheetModel> newWorksheets = new();

      if (File.Type == ReportSourceFileType.LocalFile)
      {
        using (var streamFactory = new StreamFactory())
        {
          // load the file
          var fileLoad = await sourceReportService
            .GetReportProvider(File.ProviderInstanceId, pluginServiceProviderHost)
            .LoadReport(streamFactory, File);
          // The descriptor is replaced with the one from the provider's load result.
          File = new SourceFileDescriptor(fileLoad.ReportFile);

          // add worksheets
          var workbook = AsposeUtils.LoadWorkbook(fileLoad.Stream);
          // VeryHidden sheets are left out entirely, while ordinary hidden sheets are kept and
          // flagged Hidden on their model.
          newWorksheets = workbook.Worksheets.Where(x => x.VisibilityType != Aspose.Cells.VisibilityType.VeryHidden).Select(x => new WorksheetModel(this, Id, x)).ToList();
        }
      }
      else
      {
        // for non-file report types, just add a single "worksheet" that is the report itself
        newWorksheets = new List<WorksheetModel>() { new WorksheetModel(this, Id, Name) };
      }

      var workSheets = new List<WorksheetModel>();

      foreach (var newWorksheet in newWorksheets)
      {
        // pull the worksheet data from the existing report
        var worksheet = Worksheets?.FirstOrDefault(x => !string.IsNullOrEmpty(x.WorksheetUniqueId) && x.WorksheetUniqueId == newWorksheet.WorksheetUniqueId) ??  // match by unique id if available
                        Worksheets?.FirstOrDefault(x => x.Name == newWorksheet.Name);    // else match by name

        // update the existing worksheet if it exists
        if (worksheet != null)
        {
          // Only source-derived fields are refreshed, so the existing id, inclusion, mapped
          // parameters and metadata survive the reload.
          worksheet.UpdateFrom(newWorksheet);
        }
        // else, add the default new worksheet
        else
        {
          worksheet = newWorksheet;
        }

        workSheets.Add(worksheet);
      }

      // Existing worksheets with no counterpart in the reloaded source are dropped, and the order
      // now follows the source.
      Worksheets = workSheets;
    }

    public SaveReportModel ToSaveModel()
    {
      return new SaveReportModel
      {
        Id = Id,
        Name = Name,
        File = new SourceFileDescriptor(File),
        Worksheets = Worksheets.Select(x => x.ToSaveModel()).ToList()
      };
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
