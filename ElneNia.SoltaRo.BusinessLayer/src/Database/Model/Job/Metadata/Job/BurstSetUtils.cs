using System.Data;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Burst sets from a table whose columns name the job parameters (and an optional "Contact"
  /// column), as the static burst sets import reads an uploaded workbook.
  /// </summary>
  public static class BurstSetUtils
  {
    public static List<SaveBurstSetModel> LoadFromDataTable(DataTable table, string valueDelimiter, IContactService contactService)
    {
      var headers = table.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
      var rows = table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(x => x == null || x == DBNull.Value ? string.Empty : Convert.ToString(x)).ToList());
      return JobBurstSqlMetadata.ToBurstSets(headers, rows, valueDelimiter, contactService);
    }
  }
}
