/*
 * Shows a dialog that lets a user choose runtime jobs of a data collection project and queue them
 * for execution. After the first render, LoadItems builds runtime jobs from the project's
 * distribution job, wraps them in one tree node and shows a loader while it works. The render tree
 * shows that tree with a checkbox per node, plus verbose and trace logging options, where trace
 * only takes effect while verbose is on. Run checks the server license, gathers the checked
 * runtime jobs, enqueues one job configuration under an audit context and closes the dialog with
 * its execution id. Load and run errors go to the notification service instead of propagating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.ToolBar;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    /// <summary>
    /// Markup is built by hand instead of in a .razor template, so each frame has a fixed sequence
    /// number; Blazor's diffing matches frames across renders by these numbers, so a number must
    /// not be reused for a different frame.
    /// </summary>
    public class RunProjectsDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the MudBlazor dialog host; OnOK closes it with a result and OnCancel cancels
        /// it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
        [Inject] private IAuditService _auditService { get; set; }
        [Inject] private IServerLicenseProvider _serverLicenseProvider { get; set; }
        [Inject] private IJobInfoFactory _jobInfoFactory { get; set; }
        [Inject] private IPendingJobQueue _pendingJobQueue { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IRuntimeJobCreatorFactory _runtimeJobCreatorFactory { get; set; }

        /// <summary>
        /// Root nodes of the tree; OnOK casts every root to TreeJobViewModel, so only that node
        /// type may be added here.
        /// </summary>
        public List<TreeViewModel> RuntimeJobTree { get; set; } = new List<TreeViewModel>();
        public TelerikTreeView RuntimeJobTreeRef { get; set; }
        /// <summary>
        /// LoadItems sets this to every root so the tree opens fully expanded; the TreeView writes
        /// user changes back through ExpandedItemsChanged.
        /// </summary>
        public IEnumerable<object> RuntimeTreeExpandedItems { get; set; } = new List<object>();
        /// <summary>
        /// Starts true so the loader already shows on the first render, before LoadItems has run.
        /// </summary>
        public bool IsLoadingPreview { get; set; } = true;
        [Parameter] public DataCollectionProjectModelRw CollectionProject { get; set; }

        private bool _traceLogging;

        /// <summary>
        /// Bound to the verbose checkbox; it also gates TraceLogging and enables the trace
        /// checkbox.
        /// </summary>
        public bool VerboseLogging
        {
            get;
            set;
        }

        /// <summary>
        /// Trace logging counts only while verbose logging is on. Setting trace to true while
        /// verbose is off stores false. If trace was stored as true and verbose is then turned off,
        /// the getter returns false; turning verbose back on makes it true again.
        /// </summary>
        public bool TraceLogging
        {
            get
            {
                return _traceLogging && VerboseLogging;
            }
            set
            {
                _traceLogging = value && VerboseLogging;
            }
        }

        /// <summary>
        /// True as soon as any root node exists, even if no runtime job is checked; it enables the
        /// Run button.
        /// </summary>
        public bool HasRuntimeJobs => RuntimeJobTree.Any();

        /// <summary>
        /// Wraps the MudBlazor dialog in the Error component and passes the body and the buttons as
        /// separate render fragments.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorContent =>
            {
                errorContent.OpenComponent<MudBlazor.MudDialog>(2);
                errorContent.AddComponentParameter(3, "Class", "run-project-dialog");
                errorContent.AddAttribute(4, "DialogContent", (RenderFragment)BuildDialogContent);
                errorContent.AddAttribute(91, "DialogActions", (RenderFragment)BuildDialogActions);
                errorContent.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "run-jobs-source-content");
            builder.AddAttribute(7, "style", "display: flex;justify-content: space-between;flex-direction: column");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "run-jobs-source-tab");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "run-jobs-target-container");
            builder.AddMarkupContent(12, "<div class=\"property-list\"><div class=\"category-row\">Selected Contribution Forms</div></div>");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "target-tree-container");

            // Overlays the tree while IsLoadingPreview is true.
            builder.OpenComponent<TelerikLoaderContainer>(15);
            builder.AddComponentParameter(16, "Visible", IsLoadingPreview);
            builder.AddComponentParameter(17, "Text", "Please wait...");
            builder.CloseComponent();

            builder.OpenComponent<TelerikTreeView>(19);
            builder.AddComponentParameter(20, "Data", (IEnumerable<object>)RuntimeJobTree);
            builder.AddComponentParameter(21, "Size", "md");
            builder.AddComponentParameter(22, "Draggable", true);
            builder.AddComponentParameter(23, "Class", "navigation-tree");
            builder.AddComponentParameter(24, "ExpandedItems", RuntimeTreeExpandedItems);
            // Keeps RuntimeTreeExpandedItems in step with the tree, so a later re-render does not
            // collapse the nodes the user opened.
            builder.AddComponentParameter(25, "ExpandedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, value => { RuntimeTreeExpandedItems = value; }));
            builder.AddAttribute(26, "TreeViewBindings", (RenderFragment)(bindings =>
            {
                bindings.OpenComponent<TreeViewBinding>(27);
                // Each tree item is drawn by BuildTreeItem, which picks its markup from the item's
                // runtime type.
                bindings.AddAttribute(28, "ItemTemplate", (RenderFragment<object>)(context => itemBuilder => BuildTreeItem(itemBuilder, context)));
                bindings.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(56, value => { RuntimeJobTreeRef = (TelerikTreeView)value; });
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "run-jobs-source-tab run-jobs-options-container");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "property-list");
            builder.AddMarkupContent(62, "<div class=\"category-row\">Logging Options</div>");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "option-container");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "option-row");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "value-container");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "value-content logging-options");

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "logging-option");
            builder.OpenComponent<TelerikCheckBox<bool>>(73);
            builder.AddComponentParameter(74, "Id", "verboselogging");
            builder.AddComponentParameter(75, "Value", VerboseLogging);
            builder.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { VerboseLogging = value; }));
            builder.AddComponentParameter(77, "ValueExpression", (Expression<Func<bool>>)(() => VerboseLogging));
            builder.CloseComponent();
            builder.AddMarkupContent(78, "\r\n");
            builder.AddMarkupContent(79, "<label for=\"verboselogging\" class=\"k-treeview-leaf-text\">Verbose Logging</label>");
            builder.CloseElement();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "logging-option");
            builder.OpenComponent<TelerikCheckBox<bool>>(83);
            builder.AddComponentParameter(84, "Id", "tracelogging");
            // The trace checkbox stays disabled until verbose logging is checked, which matches
            // the gating in TraceLogging.
            builder.AddComponentParameter(85, "Enabled", VerboseLogging);
            builder.AddComponentParameter(86, "Value", TraceLogging);
            builder.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { TraceLogging = value; }));
            builder.AddComponentParameter(88, "ValueExpression", (Expression<Func<bool>>)(() => TraceLogging));
            builder.CloseComponent();
            builder.AddMarkupContent(89, "\r\n");
            builder.AddMarkupContent(90, "<label for=\"tracelogging\" class=\"k-treeview-leaf-text\">Trace Logging</label>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// A TreeJobViewModel gets a tri-state checkbox: IsAllSelected sets the checked state and
        /// IsSomeSelected the indeterminate state. A TreeRuntimeJobViewModel gets a plain checkbox
        /// bound to IsSelected. Any other type renders nothing. Each label's for attribute matches
        /// its checkbox Id, so clicking the label toggles the checkbox.
        /// </summary>
        private void BuildTreeItem(RenderTreeBuilder builder, object context)
        {
            if (context is TreeJobViewModel jobNode)
            {
                builder.OpenComponent<TelerikCheckBox<bool>>(29);
                builder.AddComponentParameter(30, "Id", jobNode.Id);
                builder.AddComponentParameter(31, "Class", "node-checkbox");
                builder.AddComponentParameter(32, "Value", jobNode.IsAllSelected);
                builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { jobNode.IsAllSelected = value; }));
                builder.AddComponentParameter(34, "ValueExpression", (Expression<Func<bool>>)(() => jobNode.IsAllSelected));
                builder.AddComponentParameter(35, "Indeterminate", jobNode.IsSomeSelected);
                builder.AddComponentParameter(36, "IndeterminateChanged", EventCallback.Factory.Create<bool>(this, value => { jobNode.IsSomeSelected = value; }));
                builder.CloseComponent();
                builder.AddMarkupContent(37, "\r\n");
                builder.OpenElement(38, "label");
                builder.AddAttribute(39, "for", jobNode.Id);
                builder.AddAttribute(40, "title", jobNode.Path);
                builder.AddAttribute(41, "class", "k-treeview-leaf-text job-node");
                // Suppresses the browser's context menu on the node label.
                builder.AddEventPreventDefaultAttribute(42, "oncontextmenu", true);
                builder.AddContent(43, jobNode.Name);
                builder.CloseElement();
                return;
            }

            if (context is TreeRuntimeJobViewModel runtimeNode)
            {
                builder.OpenComponent<TelerikCheckBox<bool>>(44);
                builder.AddComponentParameter(45, "Id", runtimeNode.Id);
                builder.AddComponentParameter(46, "Class", "node-checkbox");
                builder.AddComponentParameter(47, "Value", runtimeNode.IsSelected);
                builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { runtimeNode.IsSelected = value; }));
                builder.AddComponentParameter(49, "ValueExpression", (Expression<Func<bool>>)(() => runtimeNode.IsSelected));
                builder.CloseComponent();
                builder.AddMarkupContent(50, "\r\n");
                builder.OpenElement(51, "label");
                builder.AddAttribute(52, "for", runtimeNode.Id);
                builder.AddAttribute(53, "class", "k-treeview-leaf-text runtime-job-node");
                builder.AddEventPreventDefaultAttribute(54, "oncontextmenu", true);
                builder.AddContent(55, runtimeNode.Name);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Run and Cancel buttons; Run is a submit button and stays disabled until the tree has a
        /// root node.
        /// </summary>
        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikButton>(92);
            builder.AddComponentParameter(93, "Enabled", HasRuntimeJobs);
            builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOK));
            builder.AddComponentParameter(95, "ButtonType", Telerik.Blazor.ButtonType.Submit);
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(content => content.AddContent(97, "Run")));
            builder.CloseComponent();
            builder.AddMarkupContent(98, "\r\n");
            builder.OpenComponent<TelerikButton>(99);
            builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddAttribute(101, "ChildContent", (RenderFragment)(content => content.AddContent(102, "Cancel")));
            builder.CloseComponent();
        }

        /// <summary>
        /// On the first render only, LoadItems is queued through InvokeAsync and not awaited. The
        /// first render therefore completes with the loader visible, and later renders do not
        /// reload.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                InvokeAsync(async () => { await LoadItems(); });
            }

            base.OnAfterRender(firstRender);
        }

        private void OnCancel()
        {
            MudDialog.Cancel();
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Any exception, including a license
        /// failure, is shown as an error and leaves the dialog open so the user can retry or
        /// cancel.
        /// </summary>
        private Task OnOK()
        {
            try
            {
                // The license is checked before anything is queued; a license that denies access
                // throws with its validity message, which the catch below displays.
                if (!_serverLicenseProvider.GetLicense().AllowAccess)
                {
                    throw new Exception("Unable to run job: " + _serverLicenseProvider.GetLicense().LicenseValidityMessage);
                }

                // Flattens the runtime nodes of every root and keeps only the checked ones. For
                // example, a root with three runtime nodes of which two are checked yields two
                // RuntimeJobV5 entries.
                List<RuntimeJobV5> jobsToRun = RuntimeJobTree.SelectMany(x => (x as TreeJobViewModel).Items).Where(x => x.IsSelected).Select(x => x.RuntimeJob).ToList();
                // Stays empty when nothing is checked; the dialog still closes with Success true
                // and an empty ExecutionId.
                string executionId = string.Empty;
                if (jobsToRun.Any())
                {
                    // All checked runtime jobs go into a single job configuration named after the
                    // project and marked as invoked from the batch job UI.
                    JobInfoConfiguration job = _jobInfoFactory.CreateJobInfo(CollectionProject.Name, jobsToRun, InvocationMethodEnum.BatchJobUI);
                    // Read through the property, so trace is already false unless verbose is on.
                    job.TraceLogging = TraceLogging;
                    job.VerboseLogging = VerboseLogging;
                    job.HoldForDelivery = false;

                    // Ties the audit message and the enqueue to this job's name; the context is
                    // disposed when the block ends.
                    using (_auditService.SetObjectContext(ObjectCategoryEnum.Job, "Job", job.Name))
                    {
                        _auditService.LogMessage("Job Queued for Execution by User");
                        _pendingJobQueue.EnqueueJobInfo(job);
                        // The id is read after enqueueing and returned to the caller in the dialog
                        // result.
                        executionId = job.ExecutionId;
                    }
                }

                // Closes with an OK result; callers get Success and the execution id through
                // CompleteEventArgs.
                MudDialog.Close(DialogResult.Ok(new RunProjectsDialog.CompleteEventArgs()
                {
                    Success = true,
                    ExecutionId = executionId
                }));
            }
            catch (Exception exception)
            {
                // Reports the failure to the user instead of rethrowing, so the dialog stays up.
                _notificationService.ShowError(exception);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the preview tree. It shows the loader first, then awaits the runtime job
        /// creation, and always hides the loader again, even on failure.
        /// </summary>
        private async Task LoadItems()
        {
            try
            {
                IsLoadingPreview = true;
                // Renders the loader before the await, so the user sees it while runtime jobs are
                // being created.
                StateHasChanged();

                // Copies the current roots, appends one node built from the project and its
                // runtime jobs, then assigns a new list so the TreeView gets a new Data reference.
                List<TreeViewModel> data = RuntimeJobTree.ToList();
                List<RuntimeJobV5> runtimeJobs = await _runtimeJobCreatorFactory.CreateInstance().CreateRuntimeJobs(CollectionProject.DistributionJob);
                data.Add(new TreeJobViewModel(CollectionProject, runtimeJobs));
                RuntimeJobTree = data.ToList();

                // Every root counts as expanded, so all runtime jobs are visible without clicking.
                RuntimeTreeExpandedItems = RuntimeJobTree.ToList();
            }
            catch (Exception exception)
            {
                // On failure the tree stays as it was; with no roots, HasRuntimeJobs keeps Run
                // disabled.
                _notificationService.ShowError(exception);
            }
            finally
            {
                // Runs on success and on failure, so the loader never stays on screen.
                IsLoadingPreview = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Result payload passed to MudDialog.Close when Run succeeds.
        /// </summary>
        public class CompleteEventArgs
        {
            public bool Success { get; set; }
            /// <summary>
            /// Empty when no runtime job was checked, since nothing was queued in that case.
            /// </summary>
            public string ExecutionId { get; set; }
        }
    }
}
