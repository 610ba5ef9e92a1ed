/*
 * Calls Program.Main in process with command-line arguments and captures what it prints. The
 * success test writes a two-sheet workbook with ClosedXML, runs T001 on it and reads cached values
 * from the output file. The failure cases check the exit code and the printed message.
 */
using ClosedXML.Excel;

namespace Elnenia.DebugApp.Tests;

/// <summary>The debug app's t001 job: recalculate a workbook and write book_output.xlsx beside it.</summary>
public class DebugAppTests
{
    private static (int code, string output) Run(params string[] args)
    {
        // Console.Out is swapped for a StringWriter and restored in finally, so a throwing Main
        // cannot leave later output going into this buffer.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { return (Program.Main(args).GetAwaiter().GetResult(), writer.ToString()); }
        finally { Console.SetOut(previous); }
    }

    [Fact]
    public void T001_RecalculatesAndWritesOutputBesideInput()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(dir, "book.xlsx");
        using (var wb = new XLWorkbook())
        {
            var data = wb.AddWorksheet("Data");
            data.Cell("A1").Value = 2;
            data.Cell("A2").Value = 3;
            data.Cell("B1").Value = "North";
            // Expected values: A3 is (2 + 3) × 2 = 10. A4 takes the true branch and gives NORTH!.
            // Summary A1 adds VLOOKUP's 3 to make 13.
            data.Cell("A3").FormulaA1 = "SUM(A1:A2)*2";
            data.Cell("A4").FormulaA1 = "IF(A3>5,UPPER(B1),\"small\")&\"!\"";
            wb.AddWorksheet("Summary").Cell("A1").FormulaA1 = "'Data'!A3+VLOOKUP(3,Data!A1:B2,1,FALSE)";
            wb.SaveAs(input);
        }

        var (code, _) = Run("-t", "T001", "--arg1", input);

        Assert.Equal(0, code);
        using var result = new XLWorkbook(Path.Combine(dir, "book_output.xlsx"));
        // CachedValue reads results stored in the saved file, so these pass only if the app
        // recalculated before writing.
        Assert.Equal(10.0, result.Worksheet("Data").Cell("A3").CachedValue.GetNumber());
        Assert.Equal("NORTH!", result.Worksheet("Data").Cell("A4").CachedValue.GetText());
        Assert.Equal(13.0, result.Worksheet("Summary").Cell("A1").CachedValue.GetNumber());
    }

    [Theory]
    [InlineData("t001", null, "Missing argument arg1")]
    [InlineData("t001", "no-such-book.xlsx", "does not exist")]
    [InlineData("t999", "book.xlsx", "Test 't999' not found")]
    public void T001_FailsWithItsOwnMessage(string test, string? arg1, string message)
    {
        // Without arg1 the option is left off entirely, and the test name is passed in lower case.
        var args = arg1 == null ? new[] { "-t", test } : new[] { "-t", test, "--arg1", arg1 };

        var (code, output) = Run(args);

        // Every failure exits with -1 and prints its reason to the console.
        Assert.Equal(-1, code);
        Assert.Contains(message, output);
    }
}
