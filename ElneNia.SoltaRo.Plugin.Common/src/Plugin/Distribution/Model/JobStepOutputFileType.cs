namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model
{
    /// <summary>
    /// A job's output formats are a set of these flags, so each new member takes the next power of two.
    /// </summary>
    [System.Flags]
    public enum JobStepOutputFileType
    {
        None = 0,
        Excel = 1,
        PDF = 2,
        HTML = 4,
        Word = 8,
        PowerPoint = 16,
        CSV = 32,
        PdfAndHtml = 64,
        // Names the callers use for the same types.
        XLSX = Excel,
        ExcelFile = Excel,
        Pdf = PDF,
        PdfFile = PDF,
        Powerpoint = PowerPoint,
        Pptx = PowerPoint,
        PowerPointFile = PowerPoint,
        CsvFile = CSV,
    }
}
