using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model
{
    public enum ReportSourceFileType
    {
        /// <summary>
        /// Members rely on implicit ordinal values; inserting a member in the middle shifts the
        /// numbers stored or compared by callers.
        /// </summary>
        [Display(Name = "Microsoft Excel")]
        Excel,

        [Display(Name = "Adobe PDF")]
        PDF,

        [Display(Name = "Microsoft Word")]
        Word,

        /// <summary>
        /// Unknown has an empty display name, so any list built from display names shows a blank
        /// entry for it; keep it that way or filter it.
        /// </summary>
        [Display(Name = "")]
        Unknown,

        [Display(Name = "Microsoft PowerPoint")]
        PowerPoint,

        [Display(Name = "Adobe PDF")]
        Pdf = PDF,

        /// <summary>
        /// A file-based (Excel) report, whose worksheets are read from the file.
        /// </summary>
        [Display(Name = "Microsoft Excel")]
        LocalFile = Excel,

        [Display(Name = "Microsoft Excel")]
        Report = Excel,

        // Names the callers use for an Excel workbook picked as a source (burst sets, macro books).
        [Display(Name = "Microsoft Excel")]
        Form = Excel,

        [Display(Name = "Microsoft Excel")]
        ExcelMacroEnabled = Excel,

        [Display(Name = "Microsoft Excel")]
        ExcelMacroEnabledTemplate = Excel,

        // The worksheet view's name for the default kind, a plain workbook.
        [Display(Name = "Microsoft Excel")]
        NONE = Excel
    }
}
