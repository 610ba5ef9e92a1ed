/*
 * Renders an editor where the user picks whether an exception cell is unused or read from a
 * worksheet cell, and writes each choice straight into the Metadata parameter. The render tree is
 * built by hand. A MudBlazor radio group drives Metadata.ValueType through OptionType, and a
 * Telerik combo box drives Metadata.Location through CellReference. Both callbacks are created
 * with this component as receiver, so every change re-renders it and the combo box wrapper's class
 * is worked out again from the new option. The three documentation strings fulfil ISideBarHelp.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using System.Collections.Generic;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportsOptionsExceptionCellDialog : ComponentBase, ISideBarHelp
    {

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetExceptionCellMetadata Metadata { get; set; }

        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        [Parameter]
        public List<LocationHint> LocationHints { get; set; }

        /// <summary>
        /// Reads and writes Metadata.Location with no local field, so Metadata must be set before
        /// the first render or this getter throws.
        /// </summary>
        public string CellReference { get => Metadata.Location; set => Metadata.Location = value; }

        /// <summary>
        /// Writing this changes Metadata.ValueType. That value also decides whether the combo box
        /// wrapper carries the disabled class.
        /// </summary>
        public BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types.SelectionTypeEnum OptionType { get => Metadata.ValueType; set => Metadata.ValueType = value; }

        public string DocumentationTitle => "Dynamically determine whether or not to send reports based on calculated cell from this worksheet.";
        public string DocumentationUrl => "";
        public string Documentation => "An exception cell can be used to dynamically determine if a report should be sent or not. If one or more Exception Cells are specified, then at least one must evaluate to a TRUE in order for the report to be sent.";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            // Sequence numbers are fixed literals so Blazor's diff can match frames between
            // renders; the skipped numbers 14 and 22 have no effect.
            builder.OpenComponent<MudRadioGroup<SelectionTypeEnum>>(2);
            builder.AddAttribute(3, "Class", "editor-radiogroup");
            builder.AddAttribute(4, "Value", OptionType);
            // Using this as receiver makes the component re-render after a radio is picked, and
            // that re-render is what refreshes the disabled class further down.
            builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<SelectionTypeEnum>(this, value => OptionType = value));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenElement(7, "div");
                group.AddAttribute(8, "class", "editor-field");
                group.OpenComponent<MudRadio<SelectionTypeEnum>>(9);
                group.AddAttribute(10, "Size", Size.Small);
                group.AddAttribute(11, "Value", SelectionTypeEnum.None);
                group.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "Do not modify")));
                group.CloseComponent();
                group.CloseElement();

                group.OpenElement(15, "div");
                group.AddAttribute(16, "class", "editor-field");
                group.OpenComponent<MudRadio<SelectionTypeEnum>>(17);
                group.AddAttribute(18, "Size", Size.Small);
                group.AddAttribute(19, "Value", SelectionTypeEnum.CellReference);
                group.AddAttribute(20, "ChildContent", (RenderFragment)(label => label.AddContent(21, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(23, "div");
                // Only a CSS class switches here, and the combo box keeps its binding whichever
                // option is chosen. Example: with OptionType None the class is "editor-control
                // disabled"; with CellReference it is "editor-control " with a trailing space.
                group.AddAttribute(24, "class", "editor-control " + (OptionType != SelectionTypeEnum.CellReference ? "disabled" : ""));
                group.OpenComponent<TelerikComboBox<LocationHint, string>>(25);
                group.AddAttribute(26, "Data", LocationHints);
                group.AddAttribute(27, "DebounceDelay", 500);
                group.AddAttribute(28, "Filterable", false);
                // Text and value both come from LocationHint.Location, so the bound string is the
                // hint's location, and GroupField groups hints by Category.
                group.AddAttribute(29, "TextField", "Location");
                group.AddAttribute(30, "ValueField", "Location");
                group.AddAttribute(31, "GroupField", "Category");
                // AllowCustom lets the user type a cell address that isn't in LocationHints; with
                // Filterable false the list is not narrowed while typing.
                group.AddAttribute(32, "AllowCustom", true);
                group.AddAttribute(33, "ShowClearButton", false);
                group.AddAttribute(34, "FillMode", "outline");
                group.AddAttribute(35, "Width", "100%");
                group.AddAttribute(36, "Value", CellReference);
                group.AddAttribute(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CellReference = value));
                group.AddAttribute(38, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
                group.CloseComponent();
                group.CloseElement();
                group.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
