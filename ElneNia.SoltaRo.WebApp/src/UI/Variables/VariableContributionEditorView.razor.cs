/*
 * Offers a fixed set of campaign and workflow variable keys as radios grouped in a property list,
 * and returns the picked key as a VariableCodeContribution. The radio group is bound to Value.
 * OnParametersSet seeds Value from the incoming VariableCode's FieldName, and GetVariableSpec
 * copies it back out. Each radio stores an upper-case key while showing a readable label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using PropertyListControl = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using PropertyCategory = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using PropertyRow = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;

namespace ElneNia.SoltaRo.WebApp.UI.Variables
{
    /// <summary>
    /// Main editing component for Contribution variables.
    /// </summary>
    public class VariableContributionEditorView : VariableEditorBase, ISideBarHelp
    {
        /// <summary>
        /// Holds the checked key, for example "FORM_LINK" when "Login URL" is selected.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// Returns empty help strings for the sidebar.
        /// </summary>
        public string DocumentationTitle => string.Empty;
        public string DocumentationUrl => string.Empty;
        public string Documentation => string.Empty;
        #region Blazor Snippets
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudRadioGroup<string>>(0);
            builder.AddAttribute(1, "Value", Value);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Value = value));
            // The property list sits inside the group's content so that every radio nested in its
            // rows belongs to this one group.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(groupContent =>
            {
                groupContent.OpenComponent<PropertyListControl>(4);
                groupContent.AddAttribute(5, "ChildContent", (RenderFragment)BuildCategories);
                groupContent.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private static void BuildCategories(RenderTreeBuilder builder)
        {
            // Campaign keys come first, then workflow keys; the order of calls sets the on-screen
            // order.
            AddCategory(builder, "Campaign Variables", rows =>
            {
                AddRadioRow(rows, "PROJECT_NAME", "Project Name");
                AddRadioRow(rows, "FORM_LINK", "Login URL");
                AddRadioRow(rows, "FORM_NAME", "Form Name(s)");
                AddRadioRow(rows, "SUB_END_DATE", "Submission End Date");
                AddRadioRow(rows, "APP_END_DATE", "Approval End Date");
            });
            AddCategory(builder, "Workflow Variables", rows =>
            {
                // This row holds only markup and no radio, so it shows a note but cannot be
                // selected.
                AddMarkupRow(rows, "<div class=\"workflow-variables-note\">Workflow variables are only available during workflow status events.</div>");
                AddRadioRow(rows, "WORKFLOW_MESSAGE", "Workflow Message");
                AddRadioRow(rows, "WORKFLOW_EVENT", "Workflow Event");
                AddRadioRow(rows, "PRE_STATUS", "Previous Workflow Status");
                AddRadioRow(rows, "CUR_STATUS", "Current Workflow Status");
            });
        }

        private static void AddCategory(RenderTreeBuilder builder, string title, RenderFragment rows)
        {
            // Each helper opens a different region number (0, 1, 2), so rows of the same kind line
            // up when the tree is diffed, and the numbers inside can restart at 0.
            builder.OpenRegion(0);
            builder.OpenComponent<PropertyCategory>(0);
            builder.AddAttribute(1, "Title", title);
            builder.AddAttribute(2, "ChildContent", rows);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AddMarkupRow(RenderTreeBuilder builder, string markup)
        {
            builder.OpenRegion(1);
            builder.OpenComponent<PropertyRow>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowContent => rowContent.AddMarkupContent(0, markup)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AddRadioRow(RenderTreeBuilder builder, string value, string label)
        {
            builder.OpenRegion(2);
            builder.OpenComponent<PropertyRow>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowContent =>
            {
                rowContent.OpenComponent<MudRadio<string>>(0);
                rowContent.AddAttribute(1, "Size", Size.Small);
                rowContent.AddAttribute(2, "Value", value);
                rowContent.AddAttribute(3, "ChildContent", (RenderFragment)(radioContent => radioContent.AddContent(0, label)));
                rowContent.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override void OnParametersSet()
        {
            // If the incoming code is not a VariableCodeContribution, Value becomes null and no
            // radio is checked.
            Value = (VariableCode as VariableCodeContribution)?.FieldName;
            base.OnParametersSet();
        }
        #endregion
        #region VariableEditor Interface
        public override IVariableCode GetVariableSpec()
        {
            // A new spec is returned even with nothing selected, in which case FieldName is null
            // or empty.
            return new VariableCodeContribution
            {
                FieldName = Value
            };
        }
        #endregion
    }
}
