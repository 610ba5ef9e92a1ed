/*
 * Renders a job's design-mode editor as a row of menu tabs above a stack of editor panels, all
 * wrapped in the shared Error component. Clicking a menu entry calls Navigate, which stores that
 * entry's key in ActiveItem and re-renders. MenuItemClass and EditorClass then highlight the
 * matching entry and hide every other panel. All five editors are built on every render and only
 * toggled by CSS class, so a hidden editor keeps its component state. The Bursting entry depends
 * on the job's burst parameters, and ParametersView reports changes to them back through a
 * callback that re-renders this component.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Parameters;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Test;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    public class ProjectJobView : ComponentBase
    {
        [Parameter]
        public JobEditItem JobEditItem { get; set; }

        [Parameter]
        public JobModelRw Job { get; set; }

        /// <summary>
        /// Re-evaluated on each read, so Job must be set before the first render; the menu bar
        /// reads it twice per render.
        /// </summary>
        public bool IsBurstingEnabled => Job.GetBurstParameterNames().Any();

        /// <summary>
        /// Holds one of "reports", "parameters", "bursting", "options" or "test", the keys passed
        /// to NavigateTo, MenuItemClass and EditorClass; the Reports tab shows first.
        /// </summary>
        public string ActiveItem { get; set; } = "reports";

        /// <summary>
        /// Does its work synchronously and returns a completed Task so it fits an event-callback
        /// handler; a null or empty path keeps the current tab.
        /// </summary>
        public Task Navigate(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Task.CompletedTask;
            }

            ActiveItem = path;
            // Needed when Navigate is called directly; callbacks built by NavigateTo with this
            // component as receiver would re-render it after the handler anyway.
            StateHasChanged();
            return Task.CompletedTask;
        }

        private string MenuItemClass(string item)
        {
            // For example, with ActiveItem "reports", MenuItemClass("reports") gives
            // "project-menu-item selected" and MenuItemClass("test") gives "project-menu-item "
            // with a trailing space.
            return "project-menu-item " + (ActiveItem == item ? "selected" : "");
        }

        private string EditorClass(string item)
        {
            // The reverse of MenuItemClass: the active panel gets no extra class, every other
            // panel gets "hidden".
            return "job-stepper-editor " + (ActiveItem == item ? "" : "hidden");
        }

        private EventCallback<MouseEventArgs> NavigateTo(string item)
        {
            // The lambda captures item, so each menu entry navigates to its own key.
            return EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate(item));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            // The job container is passed as the Error component's ChildContent.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildJobContainer);
            builder.CloseComponent();
        }

        private void BuildJobContainer(RenderTreeBuilder builder)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "job-container");

            // Menu bar
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "data-collection-job-menu-bar");
            // Keying the menu bar on the bursting flag makes the renderer rebuild it as a new
            // element whenever that flag flips, instead of patching it.
            builder.SetKey(IsBurstingEnabled);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", MenuItemClass("reports"));
            builder.AddAttribute(8, "onclick", NavigateTo("reports"));
            builder.AddMarkupContent(9, "<i class=\"fa far fa-files\"></i> Reports");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n            ");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", MenuItemClass("parameters"));
            builder.AddAttribute(13, "onclick", NavigateTo("parameters"));
            builder.AddMarkupContent(14, "<i class=\"fa far fa-filters\"></i> Parameters");
            builder.CloseElement();

            // Sequence numbers 15 to 18 are reserved for this optional entry, so entries after it
            // keep the same numbers whether or not it is rendered.
            if (IsBurstingEnabled)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", MenuItemClass("bursting"));
                builder.AddAttribute(17, "onclick", NavigateTo("bursting"));
                builder.AddMarkupContent(18, "<i class=\"fa far fa-list\"></i> Bursting");
                builder.CloseElement();
            }

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", MenuItemClass("options"));
            builder.AddAttribute(21, "onclick", NavigateTo("options"));
            builder.AddMarkupContent(22, "<i class=\"fa far fa-plane\"></i> Options");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", MenuItemClass("test"));
            builder.AddAttribute(26, "onclick", NavigateTo("test"));
            builder.AddMarkupContent(27, "<i class=\"fa far fa-memo-circle-check\"></i> Test");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n\r\n        ");

            // Editors
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "job-stepper-tabs");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "job-stepper-tab");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", EditorClass("reports"));
            builder.OpenComponent<ReportsView>(35);
            builder.AddComponentParameter(36, "Job", Job);
            builder.AddComponentParameter(37, "IsDataCollection", true);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n\r\n                ");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", EditorClass("parameters"));
            builder.OpenComponent<ParametersView>(41);
            builder.AddComponentParameter(42, "JobEditItem", JobEditItem);
            builder.AddComponentParameter(43, "Job", Job);
            builder.AddComponentParameter(44, "IsDataCollection", true);
            // The string argument is ignored; the callback only re-renders this component so
            // IsBurstingEnabled is read again and the Bursting entry appears or disappears.
            builder.AddComponentParameter(45, "OnBurstParametersChanged",
                EventCallback.Factory.Create<string>(this, new Action(StateHasChanged)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n\r\n                ");

            // This panel is built regardless of IsBurstingEnabled; only its class depends on
            // ActiveItem.
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", EditorClass("bursting"));
            builder.OpenComponent<BurstingView>(49);
            builder.AddComponentParameter(50, "Job", Job);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n\r\n                ");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", EditorClass("options"));
            builder.OpenComponent<DataCollectionDistributionView>(54);
            builder.AddComponentParameter(55, "Job", Job);
            builder.AddComponentParameter(56, "JobEditItem", JobEditItem);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n\r\n                ");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", EditorClass("test"));
            builder.OpenComponent<TestView>(60);
            builder.AddComponentParameter(61, "JobEditItem", JobEditItem);
            builder.AddComponentParameter(62, "IsDataCollection", true);
            builder.CloseComponent();
            builder.CloseElement();

            // Closes job-stepper-tab, then job-stepper-tabs, then job-container.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
