/*
 * Builds a radio list of contact fields and turns the checked one back into a VariableCodeContact.
 * The list holds the contact name, every field of each enabled distributor plugin, and every
 * custom field name found across all contacts. Each radio value is a three-part "type|id|field"
 * string. OnParametersSet rebuilds that string from the incoming VariableCode so the matching
 * radio starts checked, and GetVariableSpec splits it apart again. OnParametersSet has to run
 * before rendering, because BuildContactOptions enumerates FieldNames, which only OnParametersSet
 * fills.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.UI.Variables
{
    /// <summary>
    /// Main editing component for Contact variables.
    /// </summary>
    public class VariableContactEditorView : VariableEditorBase, ISideBarHelp
    {
        [Inject]
        private IContactService _contactService { get; set; }

        [Inject]
        private IDistributorRepositoryService _distributorRepositoryService { get; set; }

        /// <summary>
        /// Holds the pipe-joined value of the checked radio, for example "DISTRIBUTOR|d1|f1";
        /// GetVariableSpec parses it.
        /// </summary>
        public string ContactField { get; set; } = string.Empty;

        public string DocumentationTitle => "Configure a Contact variable.";
        public string DocumentationUrl => "";
        public string Documentation => "A contact can be selected, and inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message fields for email distribution.";

        public IEnumerable<string> FieldNames { get; set; }
        public string SelectedFieldName { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "style", "width:100%");
            builder.OpenComponent<MudRadioGroup<string>>(4);
            builder.AddAttribute(5, "Class", "editor-radiogroup");
            builder.AddAttribute(6, "Value", ContactField);
            // Two-way binding: whatever radio the user picks is written back into ContactField, so
            // GetVariableSpec always sees the current choice.
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ContactField = value));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildContactOptions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildContactOptions(RenderTreeBuilder builder)
        {
            AddCategoryRow(builder, "Contact");
            AddOptionRow(builder, "NAME|NAME|Name", "Name");

            // Only enabled distributors are offered here, and the "Distributors" header appears
            // only when at least one exists, even if none of them has fields.
            var distributors = PluginFactoryService.GetEnabledPluginDistributionInfos(_distributorRepositoryService);
            if (distributors.Count > 0)
            {
                AddCategoryRow(builder, "Distributors");
                foreach (var distributor in distributors)
                {
                    foreach (var distributorField in distributor.Fields)
                    {
                        // With distribution id "d1" and field id "f1" the value is
                        // "DISTRIBUTOR|d1|f1"; a pipe inside either id would give GetVariableSpec
                        // more than three parts, and it would return null.
                        AddOptionRow(builder, "DISTRIBUTOR|" + distributor.DistributionId + "|" + distributorField.Id, distributorField.Display);
                    }
                }
            }

            // FieldNames must already be set by OnParametersSet; when no contact has custom fields
            // the whole category is left out.
            if (FieldNames.Any())
            {
                AddCategoryRow(builder, "Custom Fields");
                foreach (var customField in FieldNames)
                {
                    AddOptionRow(builder, "CUSTOM|CUSTOM|" + customField, customField);
                }
            }
        }

        private static void AddCategoryRow(RenderTreeBuilder builder, string title)
        {
            // Regions give each helper its own sequence-number space, so the fixed numbers inside
            // can repeat on every loop iteration; category rows use region 0 and option rows
            // region 1, which keeps them apart when the tree is diffed.
            builder.OpenRegion(0);
            // The title cell spans both table columns to act as a section header.
            builder.AddMarkupContent(0, $"<tr class=\"category-row\"><td colspan=\"2\"><div class=\"category-text\">{title}</div></td></tr>");
            builder.CloseRegion();
        }

        private static void AddOptionRow(RenderTreeBuilder builder, string value, string label)
        {
            builder.OpenRegion(1);
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", "option-row");
            builder.OpenElement(2, "td");
            builder.AddAttribute(3, "class", "value-container");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "value-content");
            builder.OpenComponent<MudRadio<string>>(6);
            builder.AddAttribute(7, "Size", Size.Small);
            builder.AddAttribute(8, "Value", value);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnParametersSet()
        {
            // Custom field names are flattened from all contacts and deduplicated, so their order
            // follows first appearance among the name-sorted contacts.
            var contacts = _contactService.GetContacts().OrderBy(x => x.Name).ToList();
            FieldNames = contacts.SelectMany(x => x.GetCustomFieldNames()).Distinct().ToList();
            var contactCode = VariableCode as VariableCodeContact;
            // Produces the same format the radios use, e.g. FieldType "CUSTOM", DistributorId
            // "CUSTOM", FieldName "Dept" gives "CUSTOM|CUSTOM|Dept", which checks that option.
            ContactField = $"{contactCode.FieldType}|{contactCode.DistributorId}|{contactCode.FieldName}";
            base.OnParametersSet();
        }
        public override IVariableCode GetVariableSpec()
        {
            var spec = ContactField.Split("|");
            // Any value that does not split into exactly three parts yields null; an empty
            // ContactField splits into one part.
            if (spec.Length != 3)
            {
                return null;
            }
            var fieldType = spec[0];
            var distributorId = spec[1];
            var field = spec[2];

            // For the name option the middle and last parts are ignored and fixed values are
            // returned.
            if (fieldType == "NAME")
            {
                return new VariableCodeContact
                {
                    FieldType = fieldType,
                    DistributorId = "NAME",
                    FieldName = "Name",
                    FieldDisplay = "Contact Name"
                };
            }
            if (fieldType == "CUSTOM")
            {
                return new VariableCodeContact
                {
                    FieldType = fieldType,
                    DistributorId = "CUSTOM",
                    FieldName = field,
                    FieldDisplay = field
                };
            }
            if (fieldType == "DISTRIBUTOR")
            {
                var pluginDistributors = PluginFactoryService.GetPluginDistributionInfos();
                var selectedDistributor = pluginDistributors.FirstOrDefault(x => x.DistributionId == distributorId);
                // The label is looked up in the plugin distribution infos; if the distributor or
                // field is not found, the raw field id is used as the display.
                var fieldDisplay = selectedDistributor?.Fields.FirstOrDefault(x => x.Id == field)?.Display ?? field;
                return new VariableCodeContact
                {
                    FieldType = fieldType,
                    DistributorId = distributorId,
                    FieldName = field,
                    FieldDisplay = fieldDisplay
                };
            }
            // An unrecognised type prefix yields no spec.
            return null;
        }
    }
}
