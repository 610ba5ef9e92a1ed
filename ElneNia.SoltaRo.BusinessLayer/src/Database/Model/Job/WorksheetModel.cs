/*
 * Represents one worksheet of a report in a job: its identity, inclusion flags, the parameters
 * mapped onto it and its serializable metadata. It is built from an Excel sheet, from a non-file
 * report treated as one sheet, or from a saved model, and ReportModel's reload calls UpdateFrom to
 * refresh identity fields on kept instances. Parameter-list operations and ToSaveModel lock a
 * private object so reads and edits of the list do not interleave.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job
{
  public class WorksheetModel
  {
    /// <summary>
    /// Excluded from JSON output; the constructors set this back reference to the owning report
    /// instead.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore()]
    public ReportModel? Report { get; set; }
    public string ReportId { get; }
    public string Id { get; }
    public string CodeName { get; private set; }
    public string WorksheetUniqueId { get; private set; }
    public string Name { get; set; }
    public bool Included { get; set; }
    public bool CanExclude { get; }
    public bool Hidden { get; private set; }
    public bool IsExcelWorksheet { get; }

    private readonly SerializableMetadataModel _serializableMetadata;
    private readonly List<WorksheetParameterModel> _mappedParameters;

    /// <summary>
    /// Guards _mappedParameters; the GetMetadata accessors do not take it.
    /// </summary>
    private object _lock = new object();

    /// <summary>
    /// For a non-file report the whole report is a single worksheet that cannot be excluded, and
    /// its code name and unique id equal the report id, so reloads match it by that id.
    /// </summary>
    public WorksheetModel(ReportModel reportModel, string reportId, string name)
    {
      Report = reportModel;

      Id = Utility.CreateId();
      ReportId = reportId;
      Name = name;
      Included = true;
      Hidden = false;
      CanExclude = false;
      IsExcelWorksheet = false;
      CodeName = reportId;
      WorksheetUniqueId = reportId;

      _mappedParameters = new();
      _serializableMetadata = new();
    }

    /// <summary>
    /// Hidden is true only for VisibilityType.Hidden; ReportModel drops VeryHidden sheets before
    /// reaching here.
    /// </summary>
    public WorksheetModel(ReportModel reportModel, string reportId, Worksheet worksheet)
    {
      Report = reportModel;

      Id = Utility.CreateId();
      ReportId = reportId;
      Name = worksheet.Name;
      Included = true;
      CanExclude = true;
      IsExcelWorksheet = true;
      Hidden = worksheet.VisibilityType == VisibilityType.Hidden;
      CodeName = worksheet.CodeName;
      WorksheetUniqueId = worksheet.UniqueId;

      _mappedParameters = new();
      _serializableMetadata = new();
    }

    public WorksheetModel(ReportModel reportModel, SaveWorksheetModel model)
    {
      Report = reportModel;

      this.Id = model.Id;
      this.ReportId = model.ReportId;
      this.Name = model.Name;
      this.Included = model.Included;
      this.Hidden = model.Hidden;
      // The saved form carries no Excel or exclusion flag, so both come from the owning report's
      // file type, which must already be set.
      this.IsExcelWorksheet = reportModel.File.Type == ReportSourceFileType.LocalFile;
      this.CanExclude = reportModel.File.Type == ReportSourceFileType.LocalFile;
      this.CodeName = model.CodeName;
      this.WorksheetUniqueId = model.WorksheetUniqueId;
      _mappedParameters = model.MappedParameters.Select(x => new WorksheetParameterModel(x)).ToList();
      _serializableMetadata = model.Metadata.Clone();
    }

    /// <summary>
    /// Parameters are converted to new save models and the metadata is cloned while the lock is
    /// held.
    /// </summary>
    public SaveWorksheetModel ToSaveModel()
    {
      lock (_lock)
        return new SaveWorksheetModel
        {
          ReportId = ReportId,
          Id = Id,
          CodeName = CodeName,
          WorksheetUniqueId = WorksheetUniqueId,
          Name = Name,
          Included = Included,
          Hidden = Hidden,
          MappedParameters = _mappedParameters.Select(x => x.ToSaveModel()).ToList(),
          Metadata = _serializableMetadata.Clone()
        };
    }

    /// <summary>
    /// Copies only the fields read from the source sheet; Id, Included, parameters and metadata
    /// stay as they were.
    /// </summary>
    public void UpdateFrom(WorksheetModel newWorksheet)
    {
      this.Name = newWorksheet.Name;
      this.Hidden = newWorksheet.Hidden;
      this.CodeName = newWorksheet.CodeName;
      this.WorksheetUniqueId = newWorksheet.WorksheetUniqueId;
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while other threads edit the list.
    /// </summary>
    public List<WorksheetParameterModel> GetParameters()
    {
      lock (_lock)
        return _mappedParameters.ToList();
    }

    public WorksheetParameterModel? GetParameter(string parameterName)
    {
      lock (_lock)
        return _mappedParameters.FirstOrDefault(y => y.Name == parameterName);
    }

    /// <summary>
    /// Names are not checked for duplicates; a repeated name adds a second mapping, and
    /// RemoveParameter then removes both.
    /// </summary>
    public WorksheetParameterModel? AddParameter(string parameterName)
    {
      lock (_lock)
      {
        var newModel = new WorksheetParameterModel(parameterName);
        _mappedParameters.Add(newModel);
        return newModel;
      }
    }

    public void RemoveParameter(string parameterName)
    {
      lock (_lock)
        _mappedParameters.RemoveAll(y => y.Name == parameterName);
    }

    /// <summary>
    /// GetParameter takes the same lock again, which C# allows on the same thread. The index is
    /// clamped: with three items, moving the first gives -1, clamped to 0, so it stays first.
    /// </summary>
    public void ParameterMoveUp(string parameterName)
    {
      lock (_lock)
      {
        var selectedParam = GetParameter(parameterName);
        if (selectedParam == null) return;
        int index = _mappedParameters.IndexOf(selectedParam) - 1;
        index = Math.Max(0, Math.Min(_mappedParameters.Count - 1, index));
        _mappedParameters.Remove(selectedParam);
        _mappedParameters.Insert(index, selectedParam);
      }
    }

    /// <summary>
    /// With three items, moving the last gives index 3, clamped to 2, so after the remove and
    /// insert it stays last; moving the first puts it second.
    /// </summary>
    public void ParameterMoveDown(string parameterName)
    {
      lock (_lock)
      {
        var selectedParam = GetParameter(parameterName);
        if (selectedParam == null) return;
        int index = _mappedParameters.IndexOf(selectedParam) + 1;
        index = Math.Max(0, Math.Min(_mappedParameters.Count - 1, index));
        _mappedParameters.Remove(selectedParam);
        _mappedParameters.Insert(index, selectedParam);
      }
    }

    public T? GetMetadata<T>() where T : class, ISerializableType, new()
    {
      return _serializableMetadata.GetMetadata<T>();
    }

    /// <summary>
    /// Returns the live metadata instance rather than a copy, so changes made through it are picked
    /// up by ToSaveModel.
    /// </summary>
    public SerializableMetadataModel GetMetadata()
    {
      return _serializableMetadata;
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
