using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Excel output options of a job: which formulas are replaced by their values.
  /// </summary>
  public class JobExcelMetadata : ISerializableType
  {
    public string SerializedName => "JobExcelMetadata";
    public RemoveFormulasEnum ExcelRemoveFormulas { get; set; }
  }
}
