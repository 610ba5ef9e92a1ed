/*
 * Renders the job editor's collapsible preview pane and turns its clicks into calls on the shared
 * JobEditItem, which holds the preview jobs, the selected one and their results. The render tree
 * is built by hand. It is either a collapsed strip, or an expanded panel with a loading overlay, a
 * header with refresh and hide buttons, a tree for the selected preview job and a stepper across
 * all preview jobs. Handlers do the work, send any exception to the notification service, and rely
 * on Blazor re-rendering afterwards. OnInitialized subscribes to two JobEditItem events that
 * request re-renders, and Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor
{
    /// <summary>
    /// Disposal here only detaches the two JobEditItem event handlers added in OnInitialized.
    /// </summary>
    public class PreviewView : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime JsRuntime { get; set; }
        
        [Inject]
        private IWorkspaceLocator _workspaceLocator { get; set; }
        
        [Inject]
        private IPendingJobQueue _pendingJobQueue { get; set; }
        
        [Inject]
        private IRemoteExecutionRunnerFactory _remoteExecutionRunnerFactory { get; set; }
        
        [Inject]
        private ICustomerEventService _customerEventService { get; set; }
        
        [Inject]
        private IUserJobExecutionDatabaseProvider _userJobExecutionDatabaseProvider { get; set; }
        
        [Inject]
        private IRemoteJobRepositoryService _remoteJobRepositoryService { get; set; }
        
        [Inject]
        private IJobInfoFactory _jobInfoFactory { get; set; }
        
        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// Shared editing state supplied by the parent component. Every render path and handler
        /// dereferences it without a null check, and OnInitialized subscribes to its events, so it
        /// must be set before initialization.
        /// </summary>
        [Parameter]
        public JobEditItem JobEditItem { get; set; }

        /// <summary>
        /// Starts false, so the first render shows the collapsed strip; only TogglePreview flips
        /// it.
        /// </summary>
        public bool ShowPreview { get; set; }

        /// <summary>
        /// True while RefreshPreview is awaiting; it feeds the Visible parameter of the loader
        /// overlay drawn in BuildPreviewPanel.
        /// </summary>
        public bool IsLoadingPreview { get; set; }

        /// <summary>
        /// Sequence numbers are fixed per source position and differ between the expanded branch
        /// (2-5) and the collapsed branch (127-130). The diffing therefore treats a switch as
        /// replacing one subtree with another. Changing them, or reusing one number for two
        /// positions, would confuse that diffing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                // Expanded state: the panel body goes through BuildPreviewPanel inside a second
                // Error wrapper, and the return skips the collapsed markup below.
                if (ShowPreview)
                {
                    content.OpenElement(2, "div");
                    content.AddAttribute(3, "class", "component-container job-burst-preview-component");
                    content.OpenComponent<Error>(4);
                    content.AddAttribute(5, "ChildContent", (RenderFragment)BuildPreviewPanel);
                    content.CloseComponent();
                    content.CloseElement();
                    return;
                }

                content.OpenElement(127, "div");
                content.AddAttribute(128, "class", "component-container job-burst-preview-component-collapsed");
                // The whole collapsed strip is the click target, so clicking anywhere on it
                // expands the pane.
                content.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
                content.AddMarkupContent(130,
                    "<div class=\"component-inner\"><div class=\"component-header\">" +
                    "<i class=\"preview-button fa fas fa-angles-left\" title=\"Show/Hide Preview\"></i>\n" +
                    "<div class=\"preview-label\">Preview</div></div></div>");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out the loader overlay, the header row and the content area. The content shows the
        /// tree when a preview job is selected, otherwise a "No Preview Data" placeholder with its
        /// own generate button. The recipient stepper is added only when at least one preview job
        /// exists.
        /// </summary>
        private void BuildPreviewPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikLoaderContainer>(6);
            builder.AddComponentParameter(7, "Visible", IsLoadingPreview);
            builder.AddComponentParameter(8, "Text", "Please wait...");
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "component-inner");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "component-header");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "component-title");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
            builder.AddContent(17, "Preview");
            builder.CloseElement();

            // Both branches call RefreshPreview. IsPreviewOutOfDate only swaps the class, warning
            // icon and tooltip, to flag that the preview shown no longer matches the edits.
            if (JobEditItem.IsPreviewOutOfDate)
            {
                builder.OpenComponent<TelerikButton>(18);
                builder.AddComponentParameter(19, "Class", "component-help-button preview-out-of-date");
                builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPreview));
                builder.AddComponentParameter(21, "Title", "Modified - Regenerate Preview");
                builder.AddAttribute(22, "ChildContent", (RenderFragment)(icon =>
                    icon.AddMarkupContent(23, "<i class=\"fa far fa-exclamation-triangle \"></i>")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<TelerikButton>(24);
                builder.AddComponentParameter(25, "Class", "component-help-button");
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPreview));
                builder.AddComponentParameter(27, "Title", "Generate Preview");
                builder.AddAttribute(28, "ChildContent", (RenderFragment)(icon =>
                    icon.AddMarkupContent(29, "<i title=\"Refresh\" class=\"fa fas fa-sync\"></i>")));
                builder.CloseComponent();
            }

            // Same TogglePreview handler as the title click, so this button collapses the pane.
            builder.OpenComponent<TelerikButton>(30);
            builder.AddComponentParameter(31, "Class", "component-help-button");
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(icon =>
                icon.AddMarkupContent(34, "<i title=\"Show/Hide Preview\" class=\"fa fas fa-angles-right\"></i>")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(35, "\n");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "component-content");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "job-burst-preview-tree");
            if (JobEditItem.SelectedPreviewJob != null)
            {
                BuildPreviewTree(builder);
            }
            else
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "nodata-section");
                builder.AddMarkupContent(97, "<div class=\"nodata-text\">No Preview Data</div>\n");
                builder.OpenComponent<TelerikButton>(98);
                builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPreview));
                builder.AddComponentParameter(100, "Title", "Generate Preview");
                builder.AddComponentParameter(101, "FillMode", "flat");
                builder.AddComponentParameter(102, "Rounded", "lg");
                builder.AddComponentParameter(103, "Size", "lg");
                builder.AddAttribute(104, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddMarkupContent(105, "<i class=\"fa far fa-sync\"></i>");
                    label.AddMarkupContent(106, "<span>Generate Preview</span>");
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (JobEditItem.PreviewJobs.Count > 0)
            {
                BuildRecipientStepper(builder);
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws a root row for the selected job, then at most one status section, chosen in
        /// priority order. A Generate Output button appears when CanGenerate is set, else progress
        /// and a Stop button when IsRunning, else the outline when JobHistory exists. When none
        /// apply, only the root row appears.
        /// </summary>
        private void BuildPreviewTree(RenderTreeBuilder builder)
        {
            var previewJob = JobEditItem.SelectedPreviewJob;

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "job-burst-row job-burst-row-root");
            builder.AddMarkupContent(42, "<i class=\"job-burst-preview-icon fa far fa-file-chart-column\"></i>\n");
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "job-burst-preview-name");
            // An empty or null PreviewFileName falls back to PreviewJobName as the row label.
            if (string.IsNullOrEmpty(previewJob.PreviewFileName))
            {
                builder.AddContent(45, previewJob.PreviewJobName);
            }
            else
            {
                builder.AddContent(46, previewJob.PreviewFileName);
            }

            // The download button span is nested inside the name span. The three CloseElement
            // calls after the loop close it, then the name span, then the root row, in that order.
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "job-burst-preview-download-buttons");
            // A missing history, result or file list yields an empty list, so no buttons are drawn
            // instead of failing.
            var outputFiles = previewJob.JobHistory?.JobResult?.OutputFiles ?? new List<string>();
            foreach (var outputFile in outputFiles)
            {
                var iconClass = GetIcon(outputFile);
                builder.OpenComponent<TelerikButton>(49);
                builder.AddComponentParameter(50, "Class", "icon-button");
                builder.AddComponentParameter(51, "Icon", iconClass);
                // Each foreach pass gets its own outputFile variable, so every button's lambda
                // downloads its own file rather than the last one in the list.
                builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(outputFile)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (previewJob.CanGenerate)
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "job-burst-row job-burst-row-child1");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "job-burst-preview-name");
                builder.OpenComponent<TelerikButton>(57);
                builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateTestData));
                builder.AddComponentParameter(59, "Title", "Generate Output");
                builder.AddComponentParameter(60, "FillMode", "flat");
                builder.AddComponentParameter(61, "Rounded", "lg");
                builder.AddComponentParameter(62, "Size", "lg");
                builder.AddAttribute(63, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddMarkupContent(64, "<i class=\"fa far fa-sync\"></i>");
                    label.AddMarkupContent(65, "<span>Generate Output</span>");
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (previewJob.IsRunning)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "job-burst-row job-burst-row-child1");
                builder.AddMarkupContent(68, "<i class=\"tree-job-progress fa far fa-spinner fa-spin \"></i>\n");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "job-burst-preview-name");
                builder.OpenElement(71, "span");
                builder.AddContent(72, "Progress ");
                // The value is written as-is between the label and a percent sign; for example, 42
                // renders as "Progress 42%".
                builder.AddContent(73, previewJob.Progress);
                builder.AddContent(74, "%");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n");
                builder.OpenComponent<TelerikButton>(76);
                builder.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPreview));
                builder.AddComponentParameter(78, "Title", "Stop");
                builder.AddComponentParameter(79, "FillMode", "flat");
                builder.AddComponentParameter(80, "Size", "sm");
                builder.AddAttribute(81, "ChildContent", (RenderFragment)(icon =>
                    icon.AddMarkupContent(82, "<i class=\"fa far fa-stop\"></i>")));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (previewJob.JobHistory != null)
            {
                // Only an outline with exactly one root is drawn; a null outline, an empty one or
                // several roots leave just the root row. The root's children become section rows
                // and their children page rows, so nothing deeper than two levels below the root
                // is shown.
                if (previewJob.JobHistory.PreviewOutline?.Count == 1)
                {
                    var rootOutline = previewJob.JobHistory.PreviewOutline.First();
                    foreach (var section in rootOutline.Children)
                    {
                        builder.OpenElement(83, "div");
                        builder.AddAttribute(84, "class", "job-burst-row job-burst-row-child1");
                        builder.AddMarkupContent(85, "<i class=\"job-burst-preview-icon fa far fa-files\"></i>\n");
                        builder.OpenElement(86, "span");
                        builder.AddAttribute(87, "class", "job-burst-preview-name");
                        builder.AddContent(88, section.Title);
                        builder.CloseElement();
                        builder.CloseElement();

                        foreach (var page in section.Children)
                        {
                            builder.OpenElement(89, "div");
                            builder.AddAttribute(90, "class", "job-burst-row job-burst-row-child2");
                            builder.AddMarkupContent(91, "<i class=\"job-burst-preview-icon fa far fa-file\"></i>\n");
                            builder.OpenElement(92, "span");
                            builder.AddAttribute(93, "class", "job-burst-preview-name");
                            builder.AddContent(94, page.Title);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows Previous and Next buttons around the selected job's name. When ActivePreviewJob is
        /// not negative, it also shows a one-based position: index 0 of 3 jobs reads "1 of 3".
        /// </summary>
        private void BuildRecipientStepper(RenderTreeBuilder builder)
        {
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "recipient-stepper");

            builder.OpenComponent<TelerikButton>(109);
            builder.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousRecipient));
            builder.AddComponentParameter(111, "FillMode", "flat");
            builder.AddComponentParameter(112, "Title", "Previous");
            builder.AddComponentParameter(113, "Icon", "fa fas fa-arrow-alt-left");
            builder.CloseComponent();
            builder.AddMarkupContent(114, "\n");

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "recipient-stepper-desc");
            builder.OpenElement(117, "span");
            builder.AddContent(118, JobEditItem.SelectedPreviewJob?.PreviewJobName);
            builder.CloseElement();
            if (JobEditItem.ActivePreviewJob >= 0)
            {
                builder.OpenElement(119, "span");
                builder.AddContent(120, $"{JobEditItem.ActivePreviewJob + 1} of {JobEditItem.PreviewJobs.Count}");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n");

            builder.OpenComponent<TelerikButton>(122);
            builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextRecipient));
            builder.AddComponentParameter(124, "FillMode", "flat");
            builder.AddComponentParameter(125, "Title", "Next");
            builder.AddComponentParameter(126, "Icon", "fa fas fa-arrow-alt-right");
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Parameters are assigned before OnInitialized runs, so JobEditItem is available here for
        /// subscribing. Dispose must remove both handlers again.
        /// </summary>
        protected override void OnInitialized()
        {
            JobEditItem.OnSelectedJobPreviewJobChanged += OnJobEditItemOnOnSelectedJobPreviewJobChanged;
            JobEditItem.OnPreviewProgressUpdated += OnJobEditItemOnOnPreviewProgressUpdated;
            base.OnInitialized();
        }

        /// <summary>
        /// The event may be raised off the renderer's context, for example by work started with
        /// Task.Run in RefreshPreview, so InvokeAsync dispatches the re-render onto that context.
        /// </summary>
        private void OnJobEditItemOnOnPreviewProgressUpdated()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same dispatch as the progress handler, so a change of selected job made from another
        /// context still re-renders safely.
        /// </summary>
        private void OnJobEditItemOnOnSelectedJobPreviewJobChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Blazor re-renders when an event handler first yields and again when it completes. The
        /// loader therefore shows while the Task.Run is awaited and hides once finally resets the
        /// flag. Task.Run moves JobEditItem.RefreshPreview onto the thread pool. An exception
        /// thrown inside it surfaces at the await and is reported through the notification service.
        /// </summary>
        private async Task RefreshPreview()
        {
            try
            {
                IsLoadingPreview = true;
                await Task.Run(async () => { await JobEditItem.RefreshPreview(); });
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
            finally
            {
                IsLoadingPreview = false;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; an exception from Cancel is reported
        /// instead of reaching the renderer.
        /// </summary>
        private Task CancelPreview()
        {
            try
            {
                JobEditItem?.SelectedPreviewJob.Cancel();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Flips between the collapsed strip and the expanded panel, then requests a render
        /// straight away.
        /// </summary>
        private void TogglePreview()
        {
            ShowPreview = !ShowPreview;
            StateHasChanged();
        }

        /// <summary>
        /// Globals.ApplicationMode decides which dependency is passed. In Standalone mode the
        /// pending job queue is given and the remote repository is null; in any other mode it is
        /// the reverse. Exactly one of the last two arguments is non-null.
        /// </summary>
        private async Task GenerateTestData()
        {
            try
            {
                var nonRemoteEntry = Globals.ApplicationMode == ApplicationModeEnum.Standalone;

                await JobEditItem.SelectedPreviewJob.GenerateTestData(
                    _workspaceLocator,
                    _jobInfoFactory,
                    _userJobExecutionDatabaseProvider,
                    _customerEventService,
                    _remoteExecutionRunnerFactory,
                    nonRemoteEntry ? null : _remoteJobRepositoryService,
                    nonRemoteEntry ? _pendingJobQueue : null);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Steps back, clamped at index 0. From 0 it stays on 0, and from -1 (no active job) Max(0,
        /// -2) selects the first job.
        /// </summary>
        private void PreviousRecipient()
        {
            try
            {
                int newIndex = Math.Max(0, JobEditItem.ActivePreviewJob - 1);
                JobEditItem.SelectPreviewJob(JobEditItem.PreviewJobs[newIndex]);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Steps forward, clamped at the last index. With 3 jobs, from 2 Min(2, 3) stays on 2, and
        /// from -1 Min(2, 0) selects the first. With no jobs the index would be -1 and the failing
        /// lookup is reported, but the stepper is rendered only when jobs exist.
        /// </summary>
        private void NextRecipient()
        {
            try
            {
                int newIndex = Math.Min(JobEditItem.PreviewJobs.Count - 1, JobEditItem.ActivePreviewJob + 1);
                JobEditItem.SelectPreviewJob(JobEditItem.PreviewJobs[newIndex]);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Reads the named output file from the selected job's execution database under the
        /// history's base path and copies the stream's bytes. It then looks up the MIME type from
        /// the output file name and passes all three to FileExporter with the JS runtime to start
        /// the browser download. Any failure along the way is reported, not thrown.
        /// </summary>
        private void DownloadFile(string filename)
        {
            try
            {
                var file = JobEditItem.SelectedPreviewJob.JobExecutionDatabase.GetRuntimeJobOutputFile(
                    JobEditItem.SelectedPreviewJob.JobHistory.EntryBasePath, filename);
                var
                    fileBytes = (file.SourceStream as System.IO.MemoryStream)
                        .ToArray();
                var contentType = ContentTypeUtil.Instance.GetMimeType(file.OutputFileName);
                FileExporter.Save(JsRuntime, fileBytes, contentType, file.OutputFileName);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Maps a file extension to an icon class, ignoring case and the dot. For example,
        /// report.PDF gives ".PDF", then "pdf", then "far fa-file-pdf". A name without an
        /// extension, or with an unlisted one, gets the generic download icon.
        /// </summary>
        private string GetIcon(string filename)
        {
            var ext = System.IO.Path.GetExtension(filename).ToLower().Replace(".", string.Empty);
            return ext switch
            {
                "xlsx" or "xlsm" => "far fa-file-excel",
                "pdf" => "far fa-file-pdf",
                "pptx" => "far fa-file-powerpoint",
                "zip" => "far fa-file-zipper",
                "csv" => "far fa-file-csv",
                _ => "far fa-cloud-download",
            };
        }

        /// <summary>
        /// Without these removals the shared JobEditItem would keep references to this component
        /// and keep queuing re-renders for it after it leaves the page.
        /// </summary>
        public void Dispose()
        {
            JobEditItem.OnSelectedJobPreviewJobChanged -= OnJobEditItemOnOnSelectedJobPreviewJobChanged;
            JobEditItem.OnPreviewProgressUpdated -= OnJobEditItemOnOnPreviewProgressUpdated;
        }
    }
}
