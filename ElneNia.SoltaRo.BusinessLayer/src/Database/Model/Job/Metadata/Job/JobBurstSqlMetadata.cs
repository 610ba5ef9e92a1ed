/*
 * Burst sets come from a SQL query here. GetBurstSets runs SqlQuery against the named SQL data
 * source, turns the result table into column names and rows of strings, and passes them to
 * ToBurstSets, which BurstSetUtils also calls for uploaded tables. Each row with some text becomes
 * one burst set: a "Contact" column is looked up by name to set the contact id, and every other
 * named column sets a parameter's values.
 */
using System.Data;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Burst sets read by a SQL query: each row is one burst set, each column names a job parameter
  /// and a "Contact" column names the set's contact. ValueDelimiter, when set, splits a cell into
  /// several values.
  /// </summary>
  public class JobBurstSqlMetadata : ISerializableType
  {
    public string SerializedName => "JobBurstSqlMetadata";
    public string? SqlDatasourceFriendlyName { get; set; }
    public string? SqlQuery { get; set; }
    public string? ValueDelimiter { get; set; }

    public List<SaveBurstSetModel> GetBurstSets(IPluginServiceProviderHostRw pluginServiceProviderHost, IContactService contactService)
    {
      var table = pluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>()
        .GetSQLProvider(SqlDatasourceFriendlyName)
        .ExecuteSQLQuery(SqlQuery);
      var headers = table.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
      // DBNull cells become empty strings, so the blank-row check and the splitting below always
      // get text.
      var rows = table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(x => x == DBNull.Value ? string.Empty : Convert.ToString(x)).ToList());
      return ToBurstSets(headers, rows, ValueDelimiter, contactService);
    }

    /// <summary>
    /// One burst set per row; blank rows are skipped.
    /// </summary>
    internal static List<SaveBurstSetModel> ToBurstSets(List<string> headers, IEnumerable<List<string>> rows, string? valueDelimiter, IContactService contactService)
    {
      var result = new List<SaveBurstSetModel>();
      // A row whose cells are all empty or whitespace makes no burst set.
      foreach (var row in rows.Where(x => x.Any(y => !string.IsNullOrWhiteSpace(y))))
      {
        var burstSet = new SaveBurstSetModel();
        // Only positions present in both headers and row are read, so extra cells or missing
        // trailing cells are ignored.
        for (var i = 0; i < headers.Count && i < row.Count; i++)
        {
          if (string.IsNullOrWhiteSpace(headers[i]))
            continue;
          if (headers[i].Trim().Equals("Contact", StringComparison.OrdinalIgnoreCase))
          {
            // An empty cell or an unknown contact name leaves ContactId null.
            burstSet.ContactId = string.IsNullOrWhiteSpace(row[i]) ? null : contactService.GetContactByName(row[i].Trim())?.Id;
            continue;
          }
          // With delimiter ";" the cell "A; B" gives the values "A" and "B"; with no delimiter the
          // whole cell is one value, untrimmed.
          var values = string.IsNullOrEmpty(valueDelimiter)
            ? new List<string> { row[i] }
            : row[i].Split(valueDelimiter).Select(x => x.Trim()).ToList();
          burstSet.GetParameter(headers[i].Trim()).Value = new SaveListValueModel(values);
        }
        result.Add(burstSet);
      }
      return result;
    }
  }
}
