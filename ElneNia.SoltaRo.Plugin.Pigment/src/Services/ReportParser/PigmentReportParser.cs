using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model;
using ElneNia.Utils.Static;
using System;
using System.IO;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser
{
    /// <summary>
    /// Entry points for reading a report file; every overload ends in the Workbook overload so
    /// parsing failures are wrapped the same way.
    /// </summary>
    internal static class PigmentReportParser
    {
        /// <summary>
        /// Will parse the report spec file and return an object of the contents.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        public static PigmentReport ParseReportSpec(Stream stream)
        {
            // The stream may already have been read, so it is moved back to the start before the
            // workbook loads from it.
            stream.Rewind();
            Workbook workbook = AsposeUtils.LoadWorkbook(stream);

            return ParseReportSpec(workbook);
        }

        /// <summary>
        /// Will parse the report spec file and return an object of the contents.
        /// </summary>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="Exception"></exception>
        public static PigmentReport ParseReportSpec(string filename)
        {
            // Checked up front so a missing path gives a FileNotFoundException naming the file
            // rather than a loader error.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Pigment report file missing", filename);
            }
            Workbook workbook = new Workbook(filename);
            return ParseReportSpec(workbook);
        }

        /// <summary>
        /// Any failure while building the report is rethrown as one general Exception with the
        /// cause kept as InnerException.
        /// </summary>
        public static PigmentReport ParseReportSpec(Workbook workbook)
        {
            try
            {
                return new PigmentReport(workbook);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to parse Anaplan report spec", e);
            }
        }
    }
}
