/*
 * Renders an editor that decides how a worksheet is renamed: left as is, given literal text, or
 * taken from a worksheet cell, with each choice written straight into the Metadata parameter. A
 * MudBlazor radio group drives Metadata.ValueType, a Telerik text box edits Metadata.LiteralValue
 * and a combo box edits Metadata.Location. The text box's suffix button rebuilds MenuItems from
 * ParameterNames, re-renders, then opens the context menu at the mouse. Picking an entry appends a
 * %param:name% token to the literal text. The menu reference is captured during rendering, so the
 * menu can be opened only after the first render.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportsOptionsNameViewDialog : ComponentBase, ISideBarHelp
    {

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetNameMetadata Metadata { get; set; }

        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        [Parameter]
        public List<LocationHint> LocationHints { get; set; }

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree; it is null until the first render
        /// has happened.
        /// </summary>
        public TelerikContextMenu<ContextMenuItem> TreeContextMenu { get; set; }

        public string LiteralText { get => Metadata.LiteralValue; set => Metadata.LiteralValue = value; }

        public string CellReference { get => Metadata.Location; set => Metadata.Location = value; }

        public BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types.OptionValueTypeEnum OptionType { get => Metadata.ValueType; set => Metadata.ValueType = value; }

        /// <summary>
        /// Null until the parameter button is first clicked. Each click replaces it with a new list
        /// rather than editing the old one.
        /// </summary>
        public List<ContextMenuItem> MenuItems { get; set; }

        /// <summary>
        /// Builds the list as the "Parameters" entry, the entry made from true, then one entry per
        /// parameter name built from that name. With ParameterNames empty, only the first two
        /// entries appear. A null ParameterNames throws in the foreach before the menu opens.
        /// </summary>
        private async Task ParamOnClickHandler(MouseEventArgs e)
        {
            //Build menu
            List<ContextMenuItem> parametersubitems = new List<ContextMenuItem>();

            parametersubitems.Add(new ContextMenuItem("parameters", "Parameters", ""));
            parametersubitems.Add(new ContextMenuItem(true));


            foreach (var p in ParameterNames)
            {
                parametersubitems.Add(new ContextMenuItem(p, p, ""));
            }

            // MenuItems is replaced and rendered before the menu is shown, so the context menu
            // holds the fresh list when it opens.
            MenuItems = parametersubitems;
            StateHasChanged();
            await Task.Yield();

            //Show
            await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }

        public string DocumentationTitle => "Dynamically rename worksheets based on literal text including parameter values or from a calculated cell on the worksheet.";
        public string DocumentationUrl => "";
        public string Documentation => "Worksheets can be renamed by SoltaRo, which is necessary when parameters are used to replicate worksheets. Literal text can be used to name the worksheet using text combined with the parameter values for the worksheet. A cell reference may be used to rename the worksheet based on an Excel cell formula post calculation.";

        /// <summary>
        /// Appends a token for the picked parameter through the LiteralText property, which updates
        /// Metadata.LiteralValue. Example: LiteralText "Sales " and item "Region" give "Sales
        /// %param:Region%". A null LiteralText gives "%param:Region%", because string concatenation
        /// treats null as empty. A null item, or any item whose Text is "Parameters" (a parameter
        /// of that name included), changes nothing. OptionType is not switched to LiteralText.
        /// </summary>
        private void ContextMenuClickHandler(ContextMenuItem item)
        {
            if(item != null)
                if(item.Text != "Parameters")
                    LiteralText += "%param:" + item.Text + "%";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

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
                // Only the wrapper's CSS class changes with the option; the text box itself gets
                // no disabled parameter.
                group.AddAttribute(24, "class", "editor-control " + (OptionType != OptionValueTypeEnum.LiteralText ? "disabled" : ""));
                group.OpenComponent<TelerikTextBox>(25);
                group.AddAttribute(26, "Value", LiteralText);
                group.AddAttribute(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LiteralText = value));
                group.AddAttribute(28, "ValueExpression", (Expression<Func<string>>)(() => LiteralText));
                // The suffix button sits inside the text box and is the one place that opens the
                // parameter context menu.
                group.AddAttribute(29, "TextBoxSuffixTemplate", (RenderFragment)(suffix =>
                {
                    suffix.OpenComponent<TelerikButton>(30);
                    suffix.AddAttribute(31, "FillMode", "flat");
                    suffix.AddAttribute(32, "Title", "Insert Parameter");
                    // Created with this as receiver, so the async handler is awaited and the
                    // component re-renders once it finishes.
                    suffix.AddAttribute(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ParamOnClickHandler));
                    suffix.AddAttribute(34, "ChildContent", (RenderFragment)(icon => icon.AddMarkupContent(35, "<i class=\"fa far fa-code\"></i>")));
                    suffix.CloseComponent();
                }));
                group.CloseComponent();
                group.CloseElement();
                group.CloseElement();

                group.OpenElement(37, "div");
                group.AddAttribute(38, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(39);
                group.AddAttribute(40, "Size", Size.Small);
                group.AddAttribute(41, "Value", OptionValueTypeEnum.CellReference);
                group.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(45, "div");
                group.AddAttribute(46, "class", "editor-control " + (OptionType != OptionValueTypeEnum.CellReference ? "disabled" : ""));
                group.OpenComponent<TelerikComboBox<LocationHint, string>>(47);
                group.AddAttribute(48, "Data", LocationHints);
                group.AddAttribute(49, "DebounceDelay", 500);
                group.AddAttribute(50, "Filterable", false);
                group.AddAttribute(51, "TextField", "Location");
                group.AddAttribute(52, "ValueField", "Location");
                group.AddAttribute(53, "GroupField", "Category");
                // AllowCustom accepts typed cell addresses that aren't in LocationHints. Text and
                // value are both the hint's Location, grouped by Category.
                group.AddAttribute(54, "AllowCustom", true);
                group.AddAttribute(55, "ShowClearButton", false);
                group.AddAttribute(56, "FillMode", "outline");
                group.AddAttribute(57, "Width", "100%");
                group.AddAttribute(58, "Value", CellReference);
                group.AddAttribute(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CellReference = value));
                group.AddAttribute(60, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
                group.CloseComponent();
                group.CloseElement();
                group.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Rendered after the editor container as its sibling, not inside the radio group. Its
            // Data is MenuItems, which stays null until the first button click.
            builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(62);
            builder.AddAttribute(63, "Class", "editor-context-menu");
            builder.AddAttribute(64, "Data", MenuItems);
            builder.AddAttribute(65, "OnClick", EventCallback.Factory.Create<ContextMenuItem>(this, item => ContextMenuClickHandler(item)));
            // Stores the rendered menu instance so ParamOnClickHandler can call ShowAsync on it.
            builder.AddComponentReferenceCapture(66, menu => TreeContextMenu = (TelerikContextMenu<ContextMenuItem>)menu);
            builder.CloseComponent();
        }
    }
}
