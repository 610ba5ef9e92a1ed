/*
 * Presents one report as a leaf node in a tree view, exposing the given id and name, a fixed file
 * icon and no children.
 */
using ElneNia.SoltaRo.WebApp.UI.Common.Model;

namespace ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel
{
    public class ReportOptionViewModel : TreeViewModel
    {
        private string _reportId;
        private string _reportName;

        public ReportOptionViewModel(string reportId, string reportName)
        {
            _reportId = reportId;
            _reportName = reportName;
        }

        public override string Id => _reportId;
        public override string Name => _reportName;
        public override string Icon => GetIcon();
        public override bool HasChildren => false;

        private string GetIcon()
        {
            return "fa far fa-lg fa-file";
        }

        /// <summary>
        /// Returns the report name, so the option shows as its name wherever it is converted to
        /// text.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
