/*
 * Runs a diagnostic test named on the command line and reports its outcome as the process exit
 * code. Main parses the options, sets up a console logger and sends the test name to a runner.
 * RunTest001 opens a spreadsheet with Aspose.Cells, recalculates its formulas and saves a copy
 * next to the input. Any exception from a test is logged as fatal and sets the exit code to -1.
 */
using CommandLine;
using System;
using System.IO;
using System.Threading.Tasks;
using Aspose.Cells;
using Serilog;

namespace Elnenia.DebugApp
{
    class Program
    {
        public class RwDebugCommandLineOptions
        {
            [Option('t', "test", Required = true)]
            public string Test { get; set; }
            /// <summary>
            /// The parser treats Arg1 as optional, but RunTest001 uses it as the input workbook
            /// path and rejects it when it is null or empty.
            /// </summary>
            [Option("arg1")]
            public string Arg1 { get; set; }
        }
        public static async Task<int> Main(string[] args)
        {
            int return_code = 0;
            Parser parser = Parser.Default;

            await parser.ParseArguments<RwDebugCommandLineOptions>(args).WithParsedAsync(
                async options =>
                {
                    try
                    {
                        // Configure console logger.
                        Log.Logger = new LoggerConfiguration()
                            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                            .CreateBootstrapLogger();

                        Log.Information("Running Test - " + options.Test);

                        // The null-conditional ToLower makes the match case-insensitive, so "T001"
                        // also selects this test, and any other name falls through to the
                        // exception below.
                        if (options.Test?.ToLower() == "t001")
                        {
                            RunTest001(options.Arg1);
                        }
                        else
                        {
                            throw new Exception("Test '" + options.Test + "' not found");
                        }

                        return_code = 0;
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Stopped program because of exception");
                        return_code = -1;
                    }
                    finally
                    {
                        Log.Information("Shut down complete");
                        // Flushing before the lambda returns lets the fatal and shutdown messages
                        // reach the console before Main exits.
                        await Log.CloseAndFlushAsync();
                    }
                    return;
                });

            return return_code;
        }

        private static void RunTest001(string filename)
        {
            // Validate arg1 and filename.
            if (string.IsNullOrEmpty(filename))
            {
                throw new Exception("Missing argument arg1='filename'");
            }
            if (!File.Exists(filename))
            {
                throw new Exception($"File '{filename}' does not exist.");
            }
            // Get the full path of the file.
            string fullPath = Path.GetFullPath(filename);
            // Recalc and save.
            Workbook workbook = new Workbook(filename);
            workbook.CalculateFormula();
            // The copy always gets an .xlsx name in the input's directory, so "data/Book.xls"
            // becomes "Book_output.xlsx" inside the full path of "data".
            string outputFilepath = Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(filename) + "_output.xlsx");
            workbook.Save(outputFilepath);
        }
    }
}
