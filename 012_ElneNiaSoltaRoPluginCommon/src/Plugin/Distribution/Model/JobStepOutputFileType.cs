namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model
{
    /// <summary>
    /// Values are implicit ordinals, so append new members at the end.
    /// </summary>
    public enum JobStepOutputFileType
    {
        None,
        Excel,
        PDF,
        HTML,
        Word,
        PowerPoint,
        CSV,
        PdfAndHtml,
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
