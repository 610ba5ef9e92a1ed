/*
 * Renders an editor panel for a job's Workday Adaptive Planning options and binds its controls to
 * a metadata object taken from the job. OnInitialized fills three dropdown option lists once from
 * enum values. OnParametersSet fetches the metadata from Job on each parameter update, and
 * BuildRenderTree then reads and writes that object through two-way bound Telerik controls. The
 * chosen start date mode decides which extra fields appear: a date picker for Absolute, round-date
 * and offset controls for Dynamic, and nothing more for any other mode. The sidebar help members
 * return fixed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.Components
{
    public class WorkdayAdaptiveOptionsView : ComponentBase, ISideBarHelp
    {
        public const string HELP_TEXT = "Worksheets can be renamed by SoltaRo, which is necessary when parameters are used to replicate worksheets. Literal text can be used to name the worksheet using text combined with the parameter values for this worksheet. A cell reference my be used to rename the worksheet based on an Excel cell formula post calculation.";
        public const string HELP_LINK = "https://docs.product.example/soltaro/docs/dynamic-worksheets#sheet-suppression";

        /// <summary>
        /// Each list holds anonymous objects with TextField and ValueField properties. The
        /// dropdowns are given those property names as strings, so renaming either property in
        /// OnInitialized breaks the binding without a compile error.
        /// </summary>
        List<object> DateOverrideData { get; } = new();
        List<object> RoundDateData { get; } = new();
        List<object> OffsetUnitData { get; } = new();

        [Parameter]public JobModelRw Job { get; set; }
        /// <summary>
        /// This is not a parameter: OnParametersSet reassigns it from Job, so a value set from
        /// outside is replaced on the next parameter update.
        /// </summary>
        public JobAdaptiveOptionsMetadata JobAdaptiveOptionsMetadata { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor can diff renders. The Absolute and Dynamic
        /// branches use separate ranges (15–23 and 24–56), which lets the diff tell their fields
        /// apart when the mode switches. New elements need unused numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");
            builder.AddMarkupContent(2, "<div class=\"editor-header\">Set options related to Workday Adaptive Planning.</div>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "editor-field");
            builder.AddContent(5, "Relative Start Date Mode");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "editor-control");
            builder.OpenComponent<TelerikDropDownList<object, DateOverrideType>>(8);
            builder.AddAttribute(9, "Data", DateOverrideData);
            builder.AddAttribute(10, "TextField", "TextField");
            builder.AddAttribute(11, "ValueField", "ValueField");
            // The dropdown matches this enum value against each item's ValueField to show the
            // selected text.
            builder.AddAttribute(12, "Value", JobAdaptiveOptionsMetadata.DateOverride);
            // The callback is created with this component as receiver, so after the metadata is
            // updated the component re-renders. That re-render is what shows or hides the fields
            // chosen by the branch below.
            builder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<DateOverrideType>(this, value => JobAdaptiveOptionsMetadata.DateOverride = value));
            // ValueExpression identifies the bound member for Blazor form validation.
            builder.AddAttribute(14, "ValueExpression", (Expression<Func<DateOverrideType>>)(() => JobAdaptiveOptionsMetadata.DateOverride));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The mode is read on every render, so only the fields of the current mode exist in
            // the tree. Switching modes leaves the other mode's values in the metadata untouched.
            if (JobAdaptiveOptionsMetadata.DateOverride == DateOverrideType.Absolute)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "editor-field");
                builder.AddContent(17, "Start Date");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "editor-control");
                builder.OpenComponent<TelerikDatePicker<DateTime>>(20);
                builder.AddAttribute(21, "Value", JobAdaptiveOptionsMetadata.AbsoluteStartDate);
                builder.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => JobAdaptiveOptionsMetadata.AbsoluteStartDate = value));
                builder.AddAttribute(23, "ValueExpression", (Expression<Func<DateTime>>)(() => JobAdaptiveOptionsMetadata.AbsoluteStartDate));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (JobAdaptiveOptionsMetadata.DateOverride == DateOverrideType.Dynamic)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "editor-field");
                builder.AddContent(26, "Round Date");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "editor-control");
                builder.OpenComponent<TelerikDropDownList<object, RoundDateType>>(29);
                builder.AddAttribute(30, "Id", "adaptiverounddate");
                builder.AddAttribute(31, "Data", RoundDateData);
                builder.AddAttribute(32, "TextField", "TextField");
                builder.AddAttribute(33, "ValueField", "ValueField");
                builder.AddAttribute(34, "Value", JobAdaptiveOptionsMetadata.RoundDate);
                builder.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<RoundDateType>(this, value => JobAdaptiveOptionsMetadata.RoundDate = value));
                builder.AddAttribute(36, "ValueExpression", (Expression<Func<RoundDateType>>)(() => JobAdaptiveOptionsMetadata.RoundDate));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "editor-field");
                builder.AddContent(39, "Offset Date");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "editor-control");
                // The offset is a whole number paired with the unit dropdown beside it. For
                // example, 3 with a unit gives an offset of three of that unit.
                builder.OpenComponent<TelerikNumericTextBox<int>>(42);
                builder.AddAttribute(43, "Id", "adaptiveoffsetdate");
                builder.AddAttribute(44, "Width", "150px");
                builder.AddAttribute(45, "Value", JobAdaptiveOptionsMetadata.OffsetValue);
                builder.AddAttribute(46, "ValueChanged", EventCallback.Factory.Create<int>(this, value => JobAdaptiveOptionsMetadata.OffsetValue = value));
                builder.AddAttribute(47, "ValueExpression", (Expression<Func<int>>)(() => JobAdaptiveOptionsMetadata.OffsetValue));
                builder.CloseComponent();
                // Puts a space between the number box and the unit dropdown inside the same
                // editor-control div.
                builder.AddMarkupContent(48, " ");
                builder.OpenComponent<TelerikDropDownList<object, OffsetUnitType>>(49);
                builder.AddAttribute(50, "Size", "sm");
                builder.AddAttribute(51, "Data", OffsetUnitData);
                builder.AddAttribute(52, "TextField", "TextField");
                builder.AddAttribute(53, "ValueField", "ValueField");
                builder.AddAttribute(54, "Value", JobAdaptiveOptionsMetadata.OffsetUnit);
                builder.AddAttribute(55, "ValueChanged", EventCallback.Factory.Create<OffsetUnitType>(this, value => JobAdaptiveOptionsMetadata.OffsetUnit = value));
                builder.AddAttribute(56, "ValueExpression", (Expression<Func<OffsetUnitType>>)(() => JobAdaptiveOptionsMetadata.OffsetUnit));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the outer editor-container div opened first. Every branch above closes its
            // own elements, so the nesting stays balanced whatever the mode.
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Job must be supplied before the first render, because BuildRenderTree dereferences
            // the metadata without a null check. Edits go to the object returned here.
            JobAdaptiveOptionsMetadata = Job.GetMetadata<JobAdaptiveOptionsMetadata>();
            
            base.OnParametersSet();
        }

        protected override void OnInitialized()
        {
            // Distinct compares enum values, so names that share one underlying value yield a
            // single entry, labelled with the first such value's display name.
            Enum.GetValues<DateOverrideType>().Distinct().ToList().ForEach(x => DateOverrideData.Add(new
            {
                TextField = x.GetDisplayName(),
                ValueField = x
            }));

            Enum.GetValues<RoundDateType>().ToList().ForEach(x => RoundDateData.Add(new
            {
                TextField = x.GetDisplayName(),
                ValueField = x
            }));
            
            // Entries follow Enum.GetValues order, which sorts by underlying value rather than
            // declaration order. The same holds for the other two lists.
            Enum.GetValues<OffsetUnitType>().ToList().ForEach(x => OffsetUnitData.Add(new
            {
                TextField = x.GetDisplayName(),
                ValueField = x
            }));

            // The lists are filled only here, once per component instance, so a later re-render
            // does not add entries twice.
            base.OnInitialized();
        }

        #region ISideBarHelp Members
        /// <summary>
        /// These three properties return constant strings for the sidebar and do not depend on the
        /// job or its metadata.
        /// </summary>
        public string DocumentationTitle
        {
            get { return "Set options for Workday Adapative Planning."; }
        }

        public string DocumentationUrl
        {
            get { return ""; }
        }

        public string Documentation 
        {
            get
            {
                return "Override the Start Date mode specified in a workbook from the available options.";
            }
        }

        #endregion
    }
}
