using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetData;
using System.Text.Json;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query
{
    /// <summary>
    /// A query grid whose rows carry member keys and, once filled, one value per column.
    /// </summary>
    public class OracleDataQuery
    {
        /// <summary>
        /// Data definition
        /// </summary>
        public OracleGridDefinition GridDefinition { get; set; } = new OracleGridDefinition();

        //Added to optionally return data from plan_data table if someone wants to look into the data storage approach
        public bool ExportPlanningData { get; set; } = false;

        /// <summary>
        /// Copies each response row's data onto every grid row whose member key matches; grid rows
        /// with no match keep their current values.
        /// </summary>
        public void DistributeData(GetDataResponse dataResponse)
        {

            // Keys must be recomputed on both sides first, because the lookup and the matching
            // below compare these keys.
            dataResponse.Rows.ForEach(x => x.SetKey());
            GridDefinition.Rows.ForEach(x => x.SetKey());

            // A lookup rather than a dictionary, so duplicate member combinations in the grid each
            // receive the same data.
            var responsesMatchedByKey = GridDefinition.Rows
                .ToLookup(x => x.Key, x => x);

            foreach (var responseRow in dataResponse.Rows)
            {
                // Any response row with a column count different from the grid's aborts the whole
                // distribution, even if its key would not match.
                if (GridDefinition.Columns.Count != responseRow.Data.Count)
                {
                    throw new Exception($"Data mismatch expected {GridDefinition.Columns.Count} columns but got {responseRow.Data.Count}");
                }

                if (responsesMatchedByKey.Contains(responseRow.Key))
                {
                    responsesMatchedByKey[responseRow.Key]
                    .ToList()
                    .ForEach(x =>
                    {
                        // Each matched row gets its own copy of the list, so later edits to one
                        // row do not affect another.
                        x.Values = responseRow.Data.ToList();
                    });
                }
            }
        }

        /// <summary>
        /// Call before DistributeData so that unmatched rows still have one null per column rather
        /// than an empty list.
        /// </summary>
        public void PrepareForResponse()
        {
            //Generate a collection of nulls by total number of columns
            List<object> defaultValues = GridDefinition.Columns.Select(_ => (object)null).ToList();

            //Then push this collection into the rows
            GridDefinition.Rows.ForEach(x =>
            {
                x.Values = [.. defaultValues];
                x.SetKey();
            });

            //x.SetKey() is probably redundent/unnecessary but its included below just in case important code ends up relying on it
            GridDefinition.Rows.ForEach(x => { x.SetKey(); });
        }

        public object[,] ToDataMatrix()
        {
            // The matrix is sized by column count, but the inner loop runs to each row's value
            // count, so a row with more values than columns would overflow the array.
            var matrix = new object[GridDefinition.Rows.Count, GridDefinition.Columns.Count];
            for (int i = 0; i < GridDefinition.Rows.Count; i++)
            {
                var row = GridDefinition.Rows[i];
                for (int j = 0; j < row.Values.Count; j++)
                {
                    string text = row.Values[j]?.ToString();
                    // Parsing uses the current culture, so the decimal separator accepted here
                    // follows the machine settings.
                    if (decimal.TryParse(text, out decimal number))
                    {
                        matrix[i, j] = number;      //Write numbers as decimal so excel recognizes as a number if needed
                    }
                    else if (string.IsNullOrEmpty(text))
                    {
                        // Null and empty cells come out as integer 0, which is an int rather than
                        // a decimal.
                        matrix[i, j] = 0;      //If null write zero
                    }
                    else
                    {
                        matrix[i, j] = text;      //Everything else write as a string
                    }
                }
            }
            return matrix;
        }
    }
}
