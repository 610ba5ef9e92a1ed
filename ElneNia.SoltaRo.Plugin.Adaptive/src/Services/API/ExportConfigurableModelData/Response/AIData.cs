/*
 * Reads the data node of an export response into paging attributes and a CSV payload held in a
 * CDATA section, and can turn that payload into a DataTable when asked.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using CsvHelper;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Response
{
    public class AIData
    {
        public static AIData CreateInstance(XmlNode node)
        {
            // A missing node gives null rather than an empty instance, so callers must null-check
            // the response's Data.
            if (node == null) return null;
            return new AIData(node);
        }
        public string ExportData { get; set; }
        public int JobNumber { get; set; }
        public int NumberOfPages { get; set; }
        public int PageNumber { get; set; }

        public AIData(XmlNode node)
        {
            if (node.ChildNodes.Count > 0)
            {
                // Only the first child node is examined; if it is not a CDATA section, ExportData
                // stays null.
                if (node.ChildNodes[0] is XmlCDataSection cdata)
                {
                    ExportData = cdata.Data;
                }
            }
            // Any missing attribute falls back to the default of -1 passed to Select.
            JobNumber = node.Select("@jobNumber", -1);
            NumberOfPages = node.Select("@numberOfPages", -1);
            PageNumber = node.Select("@pageNumber", -1);

        }
        public DataTable GetDataTable()
        {
            // A null or empty payload gives an empty table with no columns.
            if (string.IsNullOrEmpty(ExportData))
                return new DataTable();
            using(TextReader r = new StringReader(ExportData))
            using (CsvReader rdr = new CsvReader(r, CultureInfo.InvariantCulture))
            using (var dr = new CsvDataReader(rdr))
            {
                var dt = new DataTable();
                // Load builds the columns from the CSV header row that CsvDataReader reads first,
                // parsed with the invariant culture.
                dt.Load(dr);
                return dt;
            }
        }

    }
}
