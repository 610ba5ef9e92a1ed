/*
 * Renders a Teams distribution preview with a header, the destination taken from the "User"
 * distributor field, the message HTML in an iframe, and two buttons that both call Send. Send
 * works on a clone of Details and builds a distributor from the preview job's distributor
 * metadata. It then either prompts for a test recipient, which replaces "User" on the clone, or
 * asks for confirmation before sending to the stored destination. Distribution runs inside
 * Task.Run over the job's output files, and the success alert or error is marshalled back through
 * InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.Utils.Service;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test {
    /// <summary>
    /// Details, PreviewJob and JobExecutionDatabase are used without null checks, so a parent must
    /// supply all three before the first render.
    /// </summary>
    public class TeamsPreview : ComponentBase {

        [Inject] private IUserTransientStorageProvider     _userTransientStorageProvider { get; set; }
        [Inject] private ILogger                _logger { get; set; }
        [Inject] private IUserNotifyService     _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

        [Parameter] public RuntimeJobHistory    PreviewJob { get; set; }
        [Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }

        [Parameter] public DistributionDetails  Details { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.AddMarkupContent(0, "<div class=\"category-row\"><div class=\"category-row-text\">Teams</div></div>\r\n\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "test-distribution-container");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "distribution-field");
            builder.AddMarkupContent(5, "<div class=\"label\">Destinations: </div>");
            // GetValueOrDefault yields null when "User" is absent, and AddContent then renders
            // nothing after the label.
            builder.AddContent(6, Details.DistributorFields.GetValueOrDefault("User"));
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n    ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "html-message");
            builder.OpenElement(10, "iframe");
            // The message HTML goes into srcdoc, so it renders as a separate document and the
            // page's stylesheets do not reach it.
            builder.AddAttribute(11, "srcdoc", EmailPreview.GetHtmlMessage(Details, "Text"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n\r\n");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "send-buttons");

            builder.OpenComponent<TelerikButton>(15);
            builder.AddComponentParameter(16, "Class", "icon-button");
            builder.AddComponentParameter(17, "FillMode", "link");
            // Send(false) is the production path and shows a confirmation dialog first.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(false)));
            builder.AddComponentParameter(19, "Title", "Distribute");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(21, "<i class=\"fa far fa-paper-plane\"></i> Send\r\n    ");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(22, "\r\n    ");

            builder.OpenComponent<TelerikButton>(23);
            builder.AddComponentParameter(24, "Class", "icon-button");
            builder.AddComponentParameter(25, "FillMode", "link");
            // Send(true) is the test path and asks for a replacement recipient.
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(true)));
            builder.AddComponentParameter(27, "Title", "Send to a different location");
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(29, "<i class=\"fa far fa-magnifying-glass\"></i> Test...\r\n    ");
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private async Task Send(bool test) {
            // The prompted test recipient is written into this clone, not into the Details
            // parameter.
            var details = Details.Clone();

            // The distributor is configured from the job's stored metadata here, and the per-send
            // details are applied later by LoadFromDistributionDetails.
            var distributor = _pluginServiceProviderHost.CreateDistributor(Details.DistributorId, new PropertyStorage(PreviewJob.JobModelRw.DistributorMetadata));

            // Without a distributor the method returns without telling the user.
            if (distributor == null) {
                return;
            }

            if (test) {
                var input = await _notificationService.ShowPrompt(
                    "Test Data",
                    "Enter Test Teams Email"
                );

                // A cancelled or blank prompt ends the test send before anything is loaded or
                // distributed.
                if (string.IsNullOrEmpty(input)) {
                    return;
                }

                // The user's input replaces the configured destination, so the test message goes
                // only to the address that was typed in.
                details.DistributorFields["User"] = input;

            }
            else {
                var confirm = await _notificationService.ShowConfirm(
                     "Confirmation",
                     "Are you sure you want to distribute these files to their production location?"
                );

                if (!confirm) {
                    return;
                }
            }

            // This call comes after both branches so the distributor picks up the overridden
            // "User" value on the test path.
            distributor.LoadFromDistributionDetails(details);

            // The work runs on the thread pool and off the renderer's context, which is why both
            // UI notifications below go through InvokeAsync.
            await Task.Run(async () => {
                try {
                    using StreamFactory streamFactory = new();
                    
                    // The files to send are the outputs stored under the preview job's entry base
                    // path.
                    var outputFiles = JobExecutionDatabase.GetRuntimeJobOutputFiles(PreviewJob.EntryBasePath);
                    var tempFileService = new BusinessLayer.Execution.TempFileService(_userTransientStorageProvider);

                    // CancellationToken.None is passed, so once it starts the send cannot be
                    // cancelled from this component.
                    await distributor.Distribute(streamFactory, tempFileService, null,
                    outputFiles, _logger, CancellationToken.None);

                    // After Distribute returns, each output file's source stream is disposed.
                    outputFiles.ForEach(x => x.SourceStream.SafeDispose());

                    await InvokeAsync(async () => {
                        await _notificationService.ShowAlert("Information", "Send Complete");
                    });
                } catch (Exception ex) {
                    // Any exception from loading the files, building the temp file service or
                    // distributing is reported here instead of the completion alert.
                    await InvokeAsync(() => {
                        _notificationService.ShowError(ex);
                    });
                }
            });
        }
    }
}
