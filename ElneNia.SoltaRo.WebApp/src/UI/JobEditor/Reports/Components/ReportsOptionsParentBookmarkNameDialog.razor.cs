/*
 * Renders the editor that sets how a worksheet's parent bookmark name is chosen: leave it
 * unchanged, use literal text, or read it from a cell reference. Every control reads and writes
 * straight through to the Metadata parameter, so each edit lands on that object as it happens. The
 * code button beside the text box builds a context menu from ParameterNames and opens it at the
 * pointer. Picking a parameter there appends a token to the literal text. The help properties
 * supply sidebar text through ISideBarHelp.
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
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportsOptionsParentBookmarkNameDialog : ComponentBase, ISideBarHelp
    {
        #region Properties

        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public WorksheetParentBookmarkNameMetadata Metadata { get; set; }

        /// <summary>
        /// Enumerated in full on every click of the code button, so menu items follow its order; it
        /// must be set by then for the loop to run.
        /// </summary>
        [Parameter]
        public IEnumerable<string> ParameterNames { get; set; }

        /// <summary>
        /// Handed to the combo box as its data, where Location is both the shown text and the
        /// stored value and Category groups the entries.
        /// </summary>
        [Parameter]
        public List<LocationHint> LocationHints { get; set; }

        /// <summary>
        /// Set by the reference capture during rendering, so it stays null until the first render
        /// has run; ParamOnClickHandler relies on that having happened.
        /// </summary>
        public TelerikContextMenu<ContextMenuItem> TreeContextMenu { get; set; }

        /// <summary>
        /// No copy is kept: reads and writes go to Metadata.LiteralValue, so Metadata must be
        /// assigned before the first render or the getter throws.
        /// </summary>
        public string LiteralText
        {
            get => Metadata.LiteralValue;
            set => Metadata.LiteralValue = value;
        }

        public string CellReference
        {
            get => Metadata.Location;
            set => Metadata.Location = value;
        }

        /// <summary>
        /// Drives both the selected radio and which editor-control wrapper gets the "disabled"
        /// class.
        /// </summary>
        public OptionValueTypeEnum OptionType
        {
            get => Metadata.ValueType;
            set => Metadata.ValueType = value;
        }

        /// <summary>
        /// Replaced as a whole list on each code-button click and passed to the context menu as its
        /// Data; it is null before the first click.
        /// </summary>
        public List<ContextMenuItem> MenuItems { get; set; }

        #endregion

        #region Rendering

        /// <summary>
        /// Sequence numbers are fixed per call site because Blazor's diff matches frames by them
        /// across renders; new frames need numbers not already used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            builder.OpenComponent<MudRadioGroup<OptionValueTypeEnum>>(2);
            builder.AddComponentParameter(3, "Class", "editor-radiogroup");
            builder.AddComponentParameter(4, "Value", OptionType);
            // The callback is created with this component as receiver, so after OptionType changes
            // the component re-renders and the disabled classes below are recomputed.
            builder.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<OptionValueTypeEnum>(this, value => OptionType = value));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(group =>
            {
                // Do not modify
                group.OpenElement(7, "div");
                group.AddAttribute(8, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(9);
                group.AddComponentParameter(10, "Size", Size.Small);
                group.AddComponentParameter(11, "Value", OptionValueTypeEnum.DoNotModify);
                group.AddComponentParameter(12, "ChildContent", (RenderFragment)(radio => radio.AddContent(13, "Do not modify")));
                group.CloseComponent();
                group.CloseElement();

                // Literal Text
                group.OpenElement(15, "div");
                group.AddAttribute(16, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(17);
                group.AddComponentParameter(18, "Size", Size.Small);
                group.AddComponentParameter(19, "Value", OptionValueTypeEnum.Literal);
                group.AddComponentParameter(20, "ChildContent", (RenderFragment)(radio => radio.AddContent(21, "Literal Text")));
                group.CloseComponent();

                group.OpenElement(23, "div");
                // With OptionType set to CellReference this gives "editor-control disabled"; with
                // Literal it gives "editor-control " and the box looks active. Only the wrapper's
                // class changes, since the text box gets no enabled flag here.
                group.AddAttribute(24, "class", "editor-control " + (OptionType != OptionValueTypeEnum.Literal ? "disabled" : ""));

                group.OpenComponent<TelerikTextBox>(25);
                group.AddComponentParameter(26, "Value", LiteralText);
                group.AddComponentParameter(27, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => LiteralText = value));
                // ValueExpression identifies the bound property for the Telerik text box, pairing
                // with Value and ValueChanged for two-way binding.
                group.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => LiteralText));
                group.CloseComponent();

                group.OpenComponent<TelerikButton>(30);
                // The handler receives the MouseEventArgs so it can open the menu at the click's
                // ClientX and ClientY.
                group.AddComponentParameter(31, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, ParamOnClickHandler));
                group.AddComponentParameter(32, "ChildContent",
                    (RenderFragment)(button => button.AddMarkupContent(33, "<i class=\"fa far fa-code\"></i>")));
                group.CloseComponent();

                group.CloseElement();
                group.CloseElement();

                // Cell Reference
                group.OpenElement(35, "div");
                group.AddAttribute(36, "class", "editor-field");
                group.OpenComponent<MudRadio<OptionValueTypeEnum>>(37);
                group.AddComponentParameter(38, "Size", Size.Small);
                group.AddComponentParameter(39, "Value", OptionValueTypeEnum.CellReference);
                group.AddComponentParameter(40, "ChildContent", (RenderFragment)(radio => radio.AddContent(41, "Cell Reference")));
                group.CloseComponent();

                group.OpenElement(43, "div");
                group.AddAttribute(44, "class", "editor-control " + (OptionType != OptionValueTypeEnum.CellReference ? "disabled" : ""));

                group.OpenComponent<TelerikComboBox<LocationHint, string>>(45);
                group.AddComponentParameter(46, "Data", LocationHints);
                group.AddComponentParameter(47, "DebounceDelay", 500);
                group.AddComponentParameter(48, "Filterable", false);
                group.AddComponentParameter(49, "TextField", "Location");
                group.AddComponentParameter(50, "ValueField", "Location");
                group.AddComponentParameter(51, "GroupField", "Category");
                // AllowCustom lets the user type a location that is not among the hints, and with
                // Filterable off the list is not narrowed as they type.
                group.AddComponentParameter(52, "AllowCustom", true);
                group.AddComponentParameter(53, "ShowClearButton", false);
                group.AddComponentParameter(54, "FillMode", "outline");
                group.AddComponentParameter(55, "Width", "100%");
                group.AddComponentParameter(56, "Value", CellReference);
                group.AddComponentParameter(57, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => CellReference = value));
                group.AddComponentParameter(58, "ValueExpression", (Expression<Func<string>>)(() => CellReference));
                group.CloseComponent();

                group.CloseElement();
                group.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Rendered outside the editor container, so the menu is not nested in the radio
            // group's layout.
            builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(60);
            builder.AddComponentParameter(61, "Class", "editor-context-menu");
            builder.AddComponentParameter(62, "Data", MenuItems);
            builder.AddComponentParameter(63, "OnClick",
                EventCallback.Factory.Create<ContextMenuItem>(this, item => ContextMenuClickHandler(item)));
            builder.AddComponentReferenceCapture(64, menu => TreeContextMenu = (TelerikContextMenu<ContextMenuItem>)menu);
            builder.CloseComponent();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Builds a "Parameters" header, a divider, then one item per name with the name as both id
        /// and text. For ParameterNames {"Year", "Region"} the menu holds four entries: header,
        /// divider, Year, Region.
        /// </summary>
        private async Task ParamOnClickHandler(MouseEventArgs e)
        {
            var items = new List<ContextMenuItem>();

            // Custom Parameters Parent
            items.Add(new ContextMenuItem("parameters", "Parameters", ""));

            // Divider
            items.Add(new ContextMenuItem(true));

            // Custom Parameter Items
            foreach (var parameter in ParameterNames)
            {
                items.Add(new ContextMenuItem(parameter, parameter, ""));
            }

            // MenuItems is assigned and rendered before ShowAsync, so the menu already holds the
            // new Data when it opens.
            MenuItems = items;
            StateHasChanged();
            await Task.Yield();
            // ClientX and ClientY are viewport coordinates of the click, so the menu opens at the
            // pointer.
            await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }

        /// <summary>
        /// Skips null and the "Parameters" header by comparing Text, so a parameter literally named
        /// "Parameters" is skipped too. Choosing "Year" turns "Q1 " into "Q1 %param:Year%". A null
        /// LiteralText becomes just the token, since string concatenation treats null as empty. The
        /// append happens whatever OptionType is selected.
        /// </summary>
        private void ContextMenuClickHandler(ContextMenuItem item)
        {
            if (item != null && item.Text != "Parameters")
                LiteralText += "%param:" + item.Text + "%";
        }

        #endregion

        #region "Side Bar Help"

        /// <summary>
        /// These three properties are what the sidebar reads through ISideBarHelp; the text is
        /// fixed and does not depend on the current Metadata.
        /// </summary>
        public string DocumentationTitle =>
                "Specify a parent bookmark name for this worksheet based on literal text including parameter values, or from a calculated cell on this worksheet.";

        public string DocumentationUrl => "";

        public string Documentation =>
                "When a report is exported to PDF, SoltaRo will automatically create a 3 tier bookmark tree. The root node is specified in Distribution Options, the second tier by default is the name of the Report that the worksheet came from and the third tier is the name of the worksheet. This option allows you to specify a custom value for the second tier. Siblings with the same parent name will be grouped together in the PDF bookmark tree.";

        #endregion
    }
}
