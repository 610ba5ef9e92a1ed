/*
 * Renders the editor for a worksheet's tab color, offering two choices: leave it unchanged, or
 * take the color from a cell reference. The radio group writes the choice into Metadata.ValueType,
 * and the combo box writes the chosen or typed location into Metadata.Location, with no copy kept
 * in the component. The location control's wrapper carries a "disabled" class unless Cell
 * Reference is selected, and each radio change re-renders so the class stays in step. Sidebar help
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
    public class ReportsOptionsTabColorDialog : ComponentBase, ISideBarHelp
    {
        #region Properties

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetTabColorMetadata Metadata { get; set; }

        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        [Parameter]
        public List<LocationHint> LocationHints { get; set; }

        /// <summary>
        /// Reads and writes Metadata.Location directly, so Metadata must be set before the first
        /// render or this throws.
        /// </summary>
        public string CellReference
        {
            get => Metadata.Location;
            set => Metadata.Location = value;
        }

        /// <summary>
        /// Backed by Metadata.ValueType; only DoNotModify and CellReference are offered as radios
        /// here.
        /// </summary>
        public SelectionTypeEnum OptionType
        {
            get => Metadata.ValueType;
            set => Metadata.ValueType = value;
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Sequence numbers are fixed per call site, which Blazor's diff relies on to match frames
        /// across renders; new frames need unused numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            builder.OpenComponent<MudRadioGroup<SelectionTypeEnum>>(2);
            builder.AddComponentParameter(3, "Class", "editor-radiogroup");
            builder.AddComponentParameter(4, "Value", OptionType);
            builder.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<SelectionTypeEnum>(this, value => OptionType = value));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(group =>
            {
                // Do not modify
                group.OpenElement(7, "div");
                group.AddAttribute(8, "class", "editor-field");
                group.OpenComponent<MudRadio<SelectionTypeEnum>>(9);
                group.AddComponentParameter(10, "Size", Size.Small);
                group.AddComponentParameter(11, "Value", SelectionTypeEnum.DoNotModify);
                group.AddComponentParameter(12, "ChildContent", (RenderFragment)(radio => radio.AddContent(13, "Do not modify")));
                group.CloseComponent();
                group.CloseElement();

                // Cell Reference
                group.OpenElement(15, "div");
                group.AddAttribute(16, "class", "editor-field");
                group.OpenComponent<MudRadio<SelectionTypeEnum>>(17);
                group.AddComponentParameter(18, "Size", Size.Small);
                group.AddComponentParameter(19, "Value", SelectionTypeEnum.CellReference);
                group.AddComponentParameter(20, "ChildContent", (RenderFragment)(radio => radio.AddContent(21, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(23, "div");
                // For DoNotModify the class is "editor-control disabled"; for CellReference it is
                // "editor-control ". Only the class changes, as the combo box gets no enabled
                // flag.
                group.AddAttribute(24, "class", "editor-control " + (OptionType != SelectionTypeEnum.CellReference ? "disabled" : ""));

                group.OpenComponent<TelerikComboBox<LocationHint, string>>(25);
                group.AddComponentParameter(26, "Data", LocationHints);
                group.AddComponentParameter(27, "DebounceDelay", 500);
                group.AddComponentParameter(28, "Filterable", false);
                group.AddComponentParameter(29, "TextField", "Location");
                group.AddComponentParameter(30, "ValueField", "Location");
                group.AddComponentParameter(31, "GroupField", "Category");
                // AllowCustom accepts a location typed by the user that is not in LocationHints,
                // and with Filterable off the list is not narrowed while typing.
                group.AddComponentParameter(32, "AllowCustom", true);
                group.AddComponentParameter(33, "ShowClearButton", false);
                group.AddComponentParameter(34, "FillMode", "outline");
                group.AddComponentParameter(35, "Width", "100%");
                group.AddComponentParameter(36, "Value", CellReference);
                group.AddComponentParameter(37, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => CellReference = value));
                // ValueExpression names CellReference as the bound property, pairing with Value
                // and ValueChanged for two-way binding.
                group.AddComponentParameter(38, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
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
        /// Fixed help strings that the sidebar reads through ISideBarHelp; they do not depend on
        /// the current selection.
        /// </summary>
        public string DocumentationTitle =>
                "Dynamically set the worksheet tab color based on a calculated cell from this worksheet.";

        public string DocumentationUrl => "";

        public string Documentation =>
            "The worksheet tab color can be specified based on a cell formula. The formula must return a named color (e.g. Red, Blue) or hex code (e.g. #333333). The supported color names are listed in the documentation.";

        #endregion
    }
}
