/*
 * Extension helpers for System.Data tables and rows: listing and trimming columns, adding typed
 * columns on first write, changing a column's type in place, reordering columns, and turning a
 * table into a padded text grid, CSV text, ExpandoObject rows or a map of sample values per
 * column. Every method works directly on the DataTable or DataRow passed in, so a schema change
 * made through one row is seen by every row of that table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using PoorMansTSqlFormatterRedux.Parsers;
using PoorMansTSqlFormatterRedux.Tokenizers;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.Utils.Static
{
    public static class DataTableExtensions
    {
        public static List<string> GetColumnNames(this DataTable dataTable)
        {
            List<string> columnNames = new List<string>();
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                columnNames.Add(dataColumn.ColumnName);
            }

            return columnNames;
        }

        /// <summary>
        /// Each AddColumnWithValue overload creates the column only when the name is missing, typed
        /// after the overload (string, bool, int, float, DateTime, or string for enums); an
        /// existing column keeps its own type. A column added through one row exists for all rows
        /// of the table, and the other rows hold DBNull until set.
        /// </summary>
        public static void AddColumnWithValue(this DataRow row, string columnName, string value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(string));
            }

            row[columnName] = value;
        }

        public static void AddColumnWithValue(this DataRow row, string columnName, bool value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(bool));
            }

            row[columnName] = value;
        }

        public static void AddColumnWithValue(this DataRow row, string columnName, int value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(int));
            }

            row[columnName] = value;
        }

        public static void AddColumnWithValue(this DataRow row, string columnName, float value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(float));
            }

            row[columnName] = value;
        }

        public static void AddColumnWithValue(this DataRow row, string columnName, DateTime? value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(DateTime));
            }

            // The cast boxes the nullable, so a DateTime? with no value becomes null and is stored
            // as DBNull.Value.
            row[columnName] = (object) value ?? DBNull.Value;
        }

        public static void AddColumnWithValue(this DataRow row, string columnName, Enum value)
        {
            if (row.Table.Columns.Contains(columnName) == false)
            {
                row.Table.Columns.Add(columnName, typeof(string));
            }

            // Stores the enum's Display attribute name through GetDisplayName, or its ToString
            // text when it has none.
            row[columnName] = value.GetDisplayName();
        }

        public static void TrimColumns(this DataTable dataTable, List<string> columnsToKeep)
        {
            var columnNames = new List<string>();


            // Names are copied into a list first, because removing columns while enumerating
            // dataTable.Columns would break that enumeration.
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                columnNames.Add(dataColumn.ColumnName);
            }

            // Example: columns A, B and C with columnsToKeep [B, D] give [A, C] to delete; names
            // to keep that the table lacks are ignored.
            var columnNamesToDelete =
                columnNames.Except(columnNames.Intersect(columnsToKeep)).ToList();

            columnNamesToDelete.ForEach(x => { dataTable.Columns.Remove(x); });
        }

        public static string ToFixedStringTable(this DataTable table)
        {
            int padding = 2;
            var colLengths = new List<int>();

            // Get max col lengths by column name
            foreach (DataColumn column in table.Columns)
            {
                colLengths.Add(column.ColumnName.Length);
            }

            // Get max col length considering contents
            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // DBNull prints as an empty string, so empty cells count as length 0 and never
                    // widen a column.
                    int length = row[i]?.ToString().Length ?? 0;
                    colLengths[i] = Math.Max(colLengths[i], length);
                }
            }

            for (int i = 0; i < colLengths.Count; i++)
            {
                colLengths[i] += padding;
            }

            // build table
            var builder = new StringBuilder();
            for (int i = 0; i < colLengths.Count; i++)
            {
                // Builds a format such as {0,-5}, which left-aligns the text in a field of that
                // width. Example: header Id with values 1 and 123 gives max(2, 3) + 2 = 5, so the
                // header is Id followed by three spaces.
                builder.Append(string.Format($"{{0,-{colLengths[i]}}}", table.Columns[i].ColumnName));
            }

            builder.AppendLine("");
            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < colLengths.Count; i++)
                {
                    builder.Append(string.Format($"{{0,-{colLengths[i]}}}", row[i]));
                }

                builder.AppendLine("");
            }

            return builder.ToString();
        }

        public static List<ExpandoObject> ConvertToExpandoObjects(this DataTable table)
        {

            List<ExpandoObject> expandoObjects = new List<ExpandoObject>();
            foreach (DataRow row in table.Rows)
            {
                // ExpandoObject implements IDictionary<string, object>, so members can be added by
                // column name at run time; DBNull cells stay DBNull.Value.
                dynamic expando = new ExpandoObject();
                var expandoDic = (IDictionary<string, object>)expando;

                foreach (DataColumn column in table.Columns)
                {
                    expandoDic[column.ColumnName] = row[column];
                }

                expandoObjects.Add(expando);

            }

            return expandoObjects;
        }

        public static string ToCsvString(this DataTable table)
        {
            var sb = new StringBuilder();

            // Header names are passed to ToDelimitedList with a comma and are not quoted.
            sb.AppendLine
            (
                table.Columns
                    .Cast<DataColumn>()
                    .Select(column => column.ColumnName)
                    .ToDelimitedList(",")
            );

            foreach (DataRow row in table.Rows)
            {
                // Every field is wrapped in double quotes with inner quotes doubled, so He said
                // "hi" becomes "He said ""hi""", and a DBNull field becomes an empty quoted field.
                sb.AppendLine
                (
                    row.ItemArray
                        .Select(field => "\"" + field.ToString().Replace("\"", "\"\"") + "\"")
                        .ToDelimitedList(",")
                );
            }

            return sb.ToString();
        }


        public static Dictionary<string, object> GetSampleValues(this DataTable table)
        {
            List<DataColumn> columns = table.Columns.OfType<DataColumn>().ToList();
            List<DataRow> rows = table.Rows.OfType<DataRow>().ToList();

            // For each column the rows are scanned in order for the first value that is not
            // DBNull; a column with no such value, or a table with no rows, maps to null.
            Dictionary<string, object> sampleValues =
                columns.Select(col =>
                        new
                        {
                            ColumnName = col.ColumnName,
                            SampleValue = rows.Select(x => x[col.Ordinal]).FirstOrDefault(x => x.GetType() != typeof(DBNull))
                        })
                    .ToDictionary(x => x.ColumnName, x => x.SampleValue);
            return sampleValues;
        }

        public static void ConvertColumnType(this DataTable dt, string columnName, Type newType)
        {
            // The temporary name, the column name plus _new, lets the new column sit beside the
            // old one until the old one is removed.
            using (DataColumn dc = new DataColumn(columnName + "_new", newType))
            {
                // Get the ordinal of the column
                DataColumn oldDc = dt.Columns[columnName];
                if(oldDc == null)
                {
                    throw new ArgumentException("Column " + columnName + " not found in table " + dt.TableName);
                }

                int ordinal = oldDc.Ordinal;

                // Add the new column which has the new type, and move it to the ordinal of the old column
                dt.Columns.Add(dc);
                // SetOrdinal puts the new column at the old column's position and shifts the old
                // column one place right, so the converted column ends up where the original was.
                dc.SetOrdinal(ordinal);

                // Empty and DBNull cells get default(newType), for example 0 for int.
                // A reference type, such as string, gets DBNull instead.
                object deafultValue = newType.IsValueType ? Activator.CreateInstance(newType) : DBNull.Value;
                // Get and convert the values of the old column, and insert them into the new
                foreach (DataRow dr in dt.Rows)
                {
                    var value = dr[columnName];
                    if (value == DBNull.Value || string.IsNullOrEmpty(value.ToString()))
                    {
                        dr[dc.ColumnName] = deafultValue;
                    }
                    else
                    {
                        // Convert.ChangeType converts the boxed value, for example the string 12
                        // to the int 12 when newType is int; a value it cannot convert makes it
                        // throw.
                        dr[dc.ColumnName] = Convert.ChangeType(value, newType);
                    }
                }

                // Remove the old column
                dt.Columns.Remove(columnName);

                // Give the new column the old column's name
                dc.ColumnName = columnName;
            }
        }

        /// <summary>
        /// Each listed name moves to the next position, starting at 0. An unknown name is skipped
        /// and uses up no position.
        /// </summary>
        public static void SetColumnsOrder(this DataTable table, IEnumerable<string> columnNames)
        {
            int columnIndex = 0;
            foreach (var columnName in columnNames)
            {
                var column = table.Columns[columnName];
                if (column == null) continue;
                // Example: columns A, B and C with the order [C, A] become C, A, B; columns not
                // listed keep their relative order after the listed ones.
                column.SetOrdinal(columnIndex);
                columnIndex++;
            }
        }
    }
}
