/*
 * Presents one worksheet of a report as a leaf tree node that also keeps a reference to its parent
 * report model. IsIncluded writes straight through to the worksheet model, and LocationHints
 * starts empty until a caller assigns it.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels
{
    public class TreeWorksheetViewModel : TreeViewModel
    {
        public ReportModel ReportModel { get; }

        public WorksheetModel WorksheetModel { get; }

        public List<LocationHint> LocationHints { get; set; } = new();

        public override string Id => WorksheetModel.Id;

        /// <summary>
        /// Hidden sheets get a suffix, so a hidden sheet named Data is listed as "Data (hidden)".
        /// </summary>
        public override string Name => WorksheetModel.Name + (WorksheetModel is { Hidden: true } ? " (hidden)" : "");

        public override string Icon => GetIcon();

        public override bool HasChildren => false;

        public bool IsIncluded
        {
            get => WorksheetModel.Included;
            set => WorksheetModel.Included = value;
        }

        public bool CanExclude => WorksheetModel.CanExclude;

        public TreeWorksheetViewModel(ReportModel reportModel, WorksheetModel worksheetModel)
        {
            ReportModel = reportModel;
            WorksheetModel = worksheetModel;
        }

        /// <summary>
        /// Any worksheet that is not an Excel worksheet gets the PDF icon.
        /// </summary>
        private string GetIcon()
        {
            if (WorksheetModel.IsExcelWorksheet)
                return "tree-icon-worksheet fa far fa-file-excel";
            return "tree-icon-worksheet fa far fa-file-pdf";
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
