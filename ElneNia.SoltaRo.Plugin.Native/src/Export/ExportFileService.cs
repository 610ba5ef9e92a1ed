/*
 * Writes a DataTable into the first sheet of a new Aspose.Cells workbook, starting at the top-left
 * cell with a column-name header row and numeric text turned into numbers. It then saves the
 * workbook to the path in the "Filename" property.
 */
using System.Data;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;

namespace ElneNia.SoltaRo.Plugin.Native.Export;

public class ExportFileService : IExportProvider
{

    public static string ExportId = "export_file";
    
    public void Export(PropertyStorageBag propertyStorage, DataTable data)
    {
        var wb = new Workbook();

        wb.Worksheets.First().Cells.ImportData(data, 0, 0, new ImportTableOptions()
        {
            ConvertNumericData = true,
            IsFieldNameShown = true
        });
        
        wb.Save(propertyStorage.GetProperty("Filename", ""));
    }
}
