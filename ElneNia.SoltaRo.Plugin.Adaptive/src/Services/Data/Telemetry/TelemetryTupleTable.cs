/*
 * Summarises a list of evaluated tuples for telemetry. It counts all tuples and those whose value
 * was never set, then lays every tuple out as one row of a fixed-width text table stored in Log.
 * Table rows run in grid order, by tuple row and then by column. Each row carries the position,
 * the status, a display value, the context and the element key for each dimension.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.Utils.Static;
using System.Data;
using System.Text;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Telemetry;

public class TelemetryTupleTable
{
    public int TotalTuples { get; set; }
    public string Log { get; set; }
    public int Misses { get; set; }

    public TelemetryTupleTable(List<AITuple> tupleList)
    {
        var sb = new StringBuilder();

        //Summary
        var list = tupleList;
        TotalTuples = list.Count;
        // A miss is a tuple whose value was never set, whatever its status.
        Misses = tupleList.Count(x => x.ValueSet == false);

        //Create a table
        using (var table = new DataTable())
        {
            //DIMENSIONS
            var dimensions = list.SelectMany(x => x.AllEntities.Select(y => y.Value)).DistinctBy(x => x.DimensionKey).ToList();

            //Building columns
            table.Columns.Add("Row");
            table.Columns.Add("Column");
            table.Columns.Add("Status");
            table.Columns.Add("Value");
            table.Columns.Add("Context");
            // Dimension columns follow the five fixed ones, one for each distinct dimension key
            // across every tuple's entities, named after the first entity seen for that key.
            foreach (var d in dimensions)
            {
                table.Columns.Add(d.TypeKeyForLogging);
            }

            //Building rows
            var rows = list.GroupBy(x => x.Row).OrderBy(x => x.Key);
            foreach (var row in rows)
            {
                var columns = row.OrderBy(x => x.Column).ToList();
                foreach (var column in columns)
                {
                    var status = column.GetStatus();
                    string displayValue = "n/a";
                    // The checks run in precedence order. An unset value stays n/a, an exception
                    // message wins over SECURED, SECURED wins over BLANK, and only after all of
                    // these is the value itself shown.
                    if (column.ValueSet)
                    {
                        if (column.Exception != null)
                        {
                            displayValue = column.Exception.Message;
                        }
                        else if (column.IsInaccessible)
                        {
                            displayValue = "SECURED";
                        }
                        else if (column.IsBlank)
                        {
                            displayValue = "BLANK";
                        }
                        else
                        {
                            displayValue = column.Value.ToString();
                        }
                    }

                    var dataRow = table.NewRow();

                    //Position
                    dataRow["Row"] = column.Row;
                    dataRow["Column"] = column.Column;

                    //Value
                    dataRow["Status"] = status;
                    dataRow["Value"] = displayValue;
                    if (column.ContextElement != null)
                    {
                        // The context joins the duration type id and the beginning-balance flag,
                        // such as 3_True; without a context element the cell stays empty.
                        var context = $"{column.ContextElement.DurationTypeId}_{column.ContextElement.IsBeginningBalance}";
                        dataRow["Context"] = context;
                    }

                    //Dimensions
                    foreach (var dimension in dimensions)
                    {
                        var coord = column.GetCoordinate(dimension.DimensionKey);
                        // A tuple with no coordinate in a dimension leaves that column empty in
                        // its row.
                        if (coord != null)
                        {
                            dataRow[dimension.TypeKeyForLogging] = coord.Element.Key;
                        }
                    }

                    //Save
                    table.Rows.Add(dataRow);
                }
            }

            //Print
            sb.AppendLine(table.ToFixedStringTable());
        }

        //Log
        Log = sb.ToString();
    }
}
