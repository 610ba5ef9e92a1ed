/*
 * Renders an editor for a worksheet's manual output order, chosen as none, a literal value or a
 * worksheet cell, and written straight into the Metadata parameter. It uses the same radio group,
 * text box and combo box layout as the other report option editors. Its LiteralText and
 * CellReference setters also switch on ManualCollation in the job's JobSortOptionsMetadata
 * whenever a non-empty value is stored. This component only ever sets that flag to true, so both
 * Metadata and Job must be supplied before any edit.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportsOptionsOutputOrderDialogView : ComponentBase, ISideBarHelp
    {

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetOutputOrderMetadata Metadata { get; set; }

        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        [Parameter]
        public List<LocationHint> LocationHints { get; set; }


        public string DocumentationTitle => "Manually sort the order of this worksheet using a specified integer value or from a cell on this worksheet.";
        public string DocumentationUrl => "";
        public string Documentation => "The Manual Output Order feature is an advanced feature designed to provide full control over the order of worksheets. Most ordering requirements are met by using the group & collation feature in the Parameters sidebar. This option can be used to provide custom sort sequences which can be determined using formulas and lookups in Excel.";

        /// <summary>
        /// Writes Metadata.LiteralValue first, then flags manual collation for non-empty input.
        /// Example: typing "3" stores "3" and sets ManualCollation to true; clearing the box stores
        /// the empty value and leaves the flag as it was.
        /// </summary>
        public string LiteralText { 
            get => Metadata.LiteralValue; 
            set 
            { 
                Metadata.LiteralValue = value;
                // Set manual override when the user sets something
                if(!string.IsNullOrEmpty(value))
                {
                    // Job is dereferenced here, so a null Job throws on the first non-empty edit,
                    // even though the getters need only Metadata.
                    Job.GetMetadata<JobSortOptionsMetadata>().ManualCollation = true;
                }
            } 
        }

        /// <summary>
        /// Follows the same rule as LiteralText: the location is always stored, and a non-empty one
        /// also sets ManualCollation. Picking a hint and typing a custom address both arrive
        /// through this setter.
        /// </summary>
        public string CellReference { get => Metadata.Location; set { 
            Metadata.Location = value;
                if (!string.IsNullOrEmpty(value))
                {
                    Job.GetMetadata<JobSortOptionsMetadata>().ManualCollation = true;
                }
            }
        }

        /// <summary>
        /// Changing the option on its own never touches ManualCollation; only entering a value in
        /// one of the two fields does.
        /// </summary>
        public BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types.OptionValueTypeEnum OptionType { get => Metadata.ValueType; set => Metadata.ValueType = value; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            // Picking a radio re-renders the component through the callback bound to this, which
            // works out the disabled classes on the two wrappers below again.
            builder.OpenComponent<MudRadioGroup<OptionValueTypeEnum>>(2);
            builder.AddAttribute(3, "Class", "editor-radiogroup");
            builder.AddAttribute(4, "Value", OptionType);
            builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<OptionValueTypeEnum>(this, value => OptionType = value));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenElement(7, "div");
                group.AddAttribute(8, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(9);
                group.AddAttribute(10, "Size", Size.Small);
                group.AddAttribute(11, "Value", OptionValueTypeEnum.None);
                group.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "Do not modify")));
                group.CloseComponent();
                group.CloseElement();

                group.OpenElement(15, "div");
                group.AddAttribute(16, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(17);
                group.AddAttribute(18, "Size", Size.Small);
                group.AddAttribute(19, "Value", OptionValueTypeEnum.LiteralText);
                group.AddAttribute(20, "ChildContent", (RenderFragment)(label => label.AddContent(21, "Literal Text")));
                group.CloseComponent();

                group.OpenElement(23, "div");
                // The class is "editor-control disabled" unless Literal Text is selected. The text
                // box keeps its binding either way, and the OptionType setter clears nothing, so
                // the stored value survives a switch between options.
                group.AddAttribute(24, "class", "editor-control " + (OptionType != OptionValueTypeEnum.LiteralText ? "disabled" : ""));
                group.OpenComponent<TelerikTextBox>(25);
                group.AddAttribute(26, "Value", LiteralText);
                group.AddAttribute(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LiteralText = value));
                // Unlike the rename editor, this text box has no suffix button, so only typed
                // values reach LiteralText.
                group.AddAttribute(28, "ValueExpression", (Expression<Func<string>>)(() => LiteralText));
                group.CloseComponent();
                group.CloseElement();
                group.CloseElement();

                group.OpenElement(30, "div");
                group.AddAttribute(31, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(32);
                group.AddAttribute(33, "Size", Size.Small);
                group.AddAttribute(34, "Value", OptionValueTypeEnum.CellReference);
                group.AddAttribute(35, "ChildContent", (RenderFragment)(label => label.AddContent(36, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(38, "div");
                group.AddAttribute(39, "class", "editor-control " + (OptionType != OptionValueTypeEnum.CellReference ? "disabled" : ""));
                // The combo box sits inside an extra value-content div, so three elements are
                // closed after it instead of two.
                group.OpenElement(40, "div");
                group.AddAttribute(41, "class", "value-content");
                group.OpenComponent<TelerikComboBox<LocationHint, string>>(42);
                group.AddAttribute(43, "Data", LocationHints);
                group.AddAttribute(44, "DebounceDelay", 500);
                group.AddAttribute(45, "Filterable", false);
                group.AddAttribute(46, "TextField", "Location");
                group.AddAttribute(47, "ValueField", "Location");
                group.AddAttribute(48, "GroupField", "Category");
                // Custom text is accepted, and both text and value map to LocationHint.Location,
                // so ValueChanged delivers a plain location string to the CellReference setter.
                group.AddAttribute(49, "AllowCustom", true);
                group.AddAttribute(50, "ShowClearButton", false);
                group.AddAttribute(51, "FillMode", "outline");
                group.AddAttribute(52, "Width", "100%");
                group.AddAttribute(53, "Value", CellReference);
                group.AddAttribute(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CellReference = value));
                group.AddAttribute(55, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
                group.CloseComponent();
                group.CloseElement();
                group.CloseElement();
                group.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

    }
}
