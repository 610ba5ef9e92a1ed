/*
 * Tests the DataTable extension methods for fixed-width text, quoted CSV, column type conversion
 * and column reordering.
 */
using System.Data;
using ElneNia.Utils.Static;

namespace ElneNia.Utils.Tests;

public class DataTableTests
{
    [Fact]
    public void TablesRenderAsFixedWidthTextAndQuotedCsv()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Rows.Add("7", "say \"hi\"");
        table.Rows.Add("1234", null);

        var lines = table.ToFixedStringTable().Split(Environment.NewLine);
        // Each column is as wide as its longest value plus two spaces: Id is 4 + 2 = 6 and Name is
        // 8 + 2 = 10, and a null value renders as blanks.
        Assert.Equal("Id    Name      ", lines[0]);
        Assert.Equal("7     say \"hi\"  ", lines[1]);
        Assert.Equal("1234            ", lines[2]);

        // Headers stay unquoted; each value is quoted with inner quotes doubled, null becomes ""
        // and every row ends with a newline.
        Assert.Equal("Id,Name" + Environment.NewLine + "\"7\",\"say \"\"hi\"\"\"" + Environment.NewLine + "\"1234\",\"\"" + Environment.NewLine,
            table.ToCsvString());

        table.ConvertColumnType("Id", typeof(int));
        Assert.Equal(typeof(int), table.Columns[0].DataType);
        // Converting parses the strings, so "1234" becomes the int 1234.
        Assert.Equal(1234, table.Rows[1]["Id"]);
    }

    [Fact]
    public void ConvertColumnTypeToStringKeepsOneColumnPerName()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Rows.Add(7);
        table.Rows.Add(DBNull.Value);

        table.ConvertColumnType("Id", typeof(string));

        // The column is swapped in place under the same name; DBNull stays DBNull.
        Assert.Equal(typeof(string), Assert.Single(table.Columns.Cast<DataColumn>()).DataType);
        Assert.Equal("7", table.Rows[0]["Id"]);
        Assert.Equal(DBNull.Value, table.Rows[1]["Id"]);
    }

    [Fact]
    public void SetColumnsOrderSkipsAnUnknownName()
    {
        var table = new DataTable();
        table.Columns.Add("A");
        table.Columns.Add("B");

        table.SetColumnsOrder(new[] { "X", "B", "A" });

        // The unknown name X is skipped and the known names follow the given order.
        Assert.Equal(new[] { "B", "A" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
    }
}
