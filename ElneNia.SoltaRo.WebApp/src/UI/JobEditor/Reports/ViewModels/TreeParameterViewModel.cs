/*
 * Wraps a worksheet parameter model as a childless tree node whose Name and Location read and
 * write straight through to that model. Setting Name also searches the private hint list and fills
 * Location from a matching hint.
 */
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels
{
    public class TreeParameterViewModel
    {
        private readonly List<ParameterHint> _parameterHints;

        public WorksheetParameterModel ParameterModel { get; }

        public bool HasChildren => false;

        public string Name
        {
            get => ParameterModel?.Name ?? string.Empty;
            set
            {
                ParameterModel.Name = value;
                // The match is exact and case-sensitive, the first hint wins among duplicates, and
                // with no match Location keeps its previous value.
                var hint = _parameterHints.FirstOrDefault(x => x.Name == value);
                if (hint != null)
                    Location = hint.Location;
            }
        }

        public string Location
        {
            get => ParameterModel.Location ?? string.Empty;
            set => ParameterModel.Location = value;
        }

        public bool MoveUpAvailable { get; set; } = true;

        public bool MoveDownAvailable { get; set; } = true;

        public TreeParameterViewModel(WorksheetParameterModel parameterModel, List<ParameterHint> parameterHints)
        {
            ParameterModel = parameterModel;
            // ToList makes a new list, so later edits to the caller's list do not change these
            // hints.
            _parameterHints = parameterHints.ToList();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
