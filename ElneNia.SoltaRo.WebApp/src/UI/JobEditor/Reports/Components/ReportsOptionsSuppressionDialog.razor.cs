/*
 * Renders the editor that decides whether a worksheet is removed: leave it unchanged, remove it
 * automatically, or decide from a cell reference. The radio group writes the choice into
 * Metadata.Mode, and the combo box writes the chosen or typed location into Metadata.Location. The
 * location control's wrapper is marked disabled by class unless Cell Reference is selected, and
 * each radio change re-renders the component so that class is refreshed. Help text for the sidebar
 * comes through ISideBarHelp.
 */
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;
using ContextMenuItem = ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.ContextMenuItem;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportsOptionsSuppressionDialog : ComponentBase, ISideBarHelp
    {
        #region Properties

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetSuppressionMetadata Metadata { get; set; }

        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        [Parameter]
        public List<LocationHint> LocationHints { get; set; }

        /// <summary>
        /// Pass-through to Metadata.Location with no local copy; Metadata must be assigned before
        /// rendering or reading this throws.
        /// </summary>
        public string CellReference
        {
            get => Metadata.Location;
            set => Metadata.Location = value;
        }

        /// <summary>
        /// Backed by Metadata.Mode, so the selected radio always reflects the current metadata, not
        /// a value held in this component.
        /// </summary>
        public SuppressionOptionsEnum OptionType
        {
            get => Metadata.Mode;
            set => Metadata.Mode = value;
        }

        public List<ContextMenuItem> MenuItems { get; set; }

        #endregion

        #region Rendering

        /// <summary>
        /// Sequence numbers are constants per call site so Blazor's diff can match frames between
        /// renders; added frames need numbers not already used.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            builder.OpenComponent<MudRadioGroup<SuppressionOptionsEnum>>(2);
            builder.AddComponentParameter(3, "Class", "editor-radiogroup");
            builder.AddComponentParameter(4, "Value", OptionType);
            // Created with this component as receiver, so the component re-renders after the mode
            // changes and the combo box wrapper's class below is recomputed.
            builder.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<SuppressionOptionsEnum>(this, value => OptionType = value));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(group =>
            {
                // Do not modify
                group.OpenElement(7, "div");
                group.AddAttribute(8, "class", "editor-field");
                group.OpenComponent<MudRadio<SuppressionOptionsEnum>>(9);
                group.AddComponentParameter(10, "Size", Size.Small);
                group.AddComponentParameter(11, "Value", SuppressionOptionsEnum.DoNotModify);
                group.AddComponentParameter(12, "ChildContent", (RenderFragment)(radio => radio.AddContent(13, "Do not modify")));
                group.CloseComponent();
                group.CloseElement();

                // Automatic
                group.OpenElement(15, "div");
                group.AddAttribute(16, "class", "editor-field");
                group.OpenComponent<MudRadio<SuppressionOptionsEnum>>(17);
                group.AddComponentParameter(18, "Size", Size.Small);
                group.AddComponentParameter(19, "Value", SuppressionOptionsEnum.Automatic);
                group.AddComponentParameter(20, "ChildContent", (RenderFragment)(radio => radio.AddContent(21, "Automatic")));
                group.CloseComponent();
                // The Automatic option has no extra control; only Cell Reference needs a location.
                group.CloseElement();

                // Cell Reference
                group.OpenElement(23, "div");
                group.AddAttribute(24, "class", "editor-field");
                group.OpenComponent<MudRadio<SuppressionOptionsEnum>>(25);
                group.AddComponentParameter(26, "Size", Size.Small);
                group.AddComponentParameter(27, "Value", SuppressionOptionsEnum.CellReference);
                group.AddComponentParameter(28, "ChildContent", (RenderFragment)(radio => radio.AddContent(29, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(31, "div");
                // For Automatic or DoNotModify the class is "editor-control disabled"; for
                // CellReference it is "editor-control ". Only the wrapper's class changes, and the
                // combo box gets no enabled flag.
                group.AddAttribute(32, "class", "editor-control " + (OptionType != SuppressionOptionsEnum.CellReference ? "disabled" : ""));

                group.OpenComponent<TelerikComboBox<LocationHint, string>>(33);
                group.AddComponentParameter(34, "Data", LocationHints);
                group.AddComponentParameter(35, "DebounceDelay", 500);
                group.AddComponentParameter(36, "Filterable", false);
                group.AddComponentParameter(37, "TextField", "Location");
                group.AddComponentParameter(38, "ValueField", "Location");
                group.AddComponentParameter(39, "GroupField", "Category");
                // AllowCustom lets a location be typed that is not in LocationHints; with
                // Filterable off the list is not narrowed while typing.
                group.AddComponentParameter(40, "AllowCustom", true);
                group.AddComponentParameter(41, "ShowClearButton", false);
                group.AddComponentParameter(42, "FillMode", "outline");
                group.AddComponentParameter(43, "Width", "100%");
                group.AddComponentParameter(44, "Value", CellReference);
                group.AddComponentParameter(45, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => CellReference = value));
                // ValueExpression names CellReference as the bound property, pairing with Value
                // and ValueChanged for two-way binding.
                group.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
                group.CloseComponent();

                group.CloseElement();
                group.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        #endregion

        #region "Side Bar Help"

        /// <summary>
        /// Fixed help strings read by the sidebar through ISideBarHelp; they do not change with the
        /// selected mode.
        /// </summary>
        public string DocumentationTitle =>
                "Dynamically delete worksheets automatically if they contain a supported planning report or based on a calculated cell in the worksheet.";

        public string DocumentationUrl => "";

        public string Documentation =>
            "Worksheets can be removed post-calculation based on a cell formula or automatically if the worksheet contains a provider report which does not return any data. The cell's formula must return TRUE to delete the worksheet or FALSE to retain it. Typically this formula contains a SUMSQ of a range to determine if there is data on the worksheet, however it can be any condition. For example, if the data does not exceed a certain threshold then the worksheet can be removed.";

        #endregion
    }
}
