/*
 * Renders a Slack distribution preview for a job run, showing the configured channel, the message
 * as HTML in an iframe, and two buttons. Both buttons call Send, which builds a distributor from
 * the plugin host and then either asks for a replacement channel (test) or asks for confirmation
 * (production). The job's output files are then read from the execution database and passed to the
 * distributor on a background task. Results and errors are reported through the notification
 * service, marshalled back to the renderer with InvokeAsync. Details is dereferenced during
 * rendering, so it must be set before the first render.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test
{
    public class SlackPreview : ComponentBase
    {
        [Parameter]
        public RuntimeJobHistory PreviewJob { get; set; }
        
        [Parameter]
        public IJobExecutionDatabase JobExecutionDatabase { get; set; }

        [Parameter]
        public DistributionDetails Details { get; set; }

        [Inject]
        private ILogger _logger { get; set; }

        [Inject]
        private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Inject]
        private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diffing can match frames between
            // renders; new frames need their own unique numbers.
            builder.AddMarkupContent(0, "<div class=\"category-row\"><div class=\"category-row-text\">Slack</div></div>\r\n\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "test-distribution-container");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "distribution-field");
            builder.AddMarkupContent(5, "<div class=\"label\">Channel</div>");
            // The cast selects the IReadOnlyDictionary GetValueOrDefault extension, so a missing
            // "Channel" key yields null, which renders as empty content instead of throwing.
            builder.AddContent(6, ((IReadOnlyDictionary<string, string>)Details.DistributorFields).GetValueOrDefault("Channel"));
            builder.CloseElement();

            builder.AddMarkupContent(7, "\r\n    ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "html-message");
            builder.OpenElement(10, "iframe");
            // The message HTML is passed through srcdoc, so it renders inside the iframe as its
            // own document, apart from the page's styles.
            builder.AddAttribute(11, "srcdoc", EmailPreview.GetHtmlMessage(Details, "Text"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(12, "\r\n\r\n");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "send-buttons");

            builder.OpenComponent<TelerikButton>(15);
            builder.AddAttribute(16, "Class", "icon-button");
            builder.AddAttribute(17, "FillMode", "link");
            // Send(false) is the production path and asks for confirmation; the second button
            // passes true for the test path.
            builder.AddAttribute(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(false)));
            builder.AddAttribute(19, "Title", "Distribute");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(21, "<i class=\"fa far fa-paper-plane\"></i> Send\r\n    ");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(22, "\r\n    ");

            builder.OpenComponent<TelerikButton>(23);
            builder.AddAttribute(24, "Class", "icon-button");
            builder.AddAttribute(25, "FillMode", "link");
            builder.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(true)));
            builder.AddAttribute(27, "Title", "Send to a different location");
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(29, "<i class=\"fa far fa-magnifying-glass\"></i> Test...\r\n    ");
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
        
        async Task Send(bool test)
        {
            // The channel override below is written to this clone, not to Details, and only the
            // clone is loaded into the distributor.
            DistributionDetails details = Details.Clone();

            // The distributor comes from Details.DistributorId plus the job's distributor metadata
            // wrapped in PropertyStorage.
            var distributor = _pluginServiceProviderHost
                .CreateDistributor(
                    Details.DistributorId,
                    new ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage.PropertyStorage(PreviewJob.JobModelRw.DistributorMetadata));

            // If the host returns no distributor, Send ends without any message to the user.
            if (distributor == null)
            {
                return;
            }

            if (test)
            {
                string channel = await _notificationService.ShowPrompt("Test Data", "Enter Test Slack Channel");

                // A null or empty answer, such as a cancelled prompt, aborts the test send.
                if (string.IsNullOrEmpty(channel))
                {
                    return;
                }

                details.DistributorFields["Channel"] = channel;
            }
            else
            {
                // Production sends go ahead only when the user confirms.
                if(!await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to distribute these files to their production location?"))
                {
                    return;
                }
            }
            
            distributor.LoadFromDistributionDetails(details);

            // Task.Run moves file retrieval and distribution off the renderer's context, which is
            // why the notification calls inside are wrapped in InvokeAsync. Send awaits this task,
            // so the click handler completes only after distribution ends.
            await Task.Run(async () =>
            {
                try
                {
                    using (StreamFactory factory = new StreamFactory())
                    {
                        List<ISendFile> outputFiles = JobExecutionDatabase.GetRuntimeJobOutputFiles(PreviewJob.EntryBasePath);

                        // CancellationToken.None means a distribution, once started, cannot be
                        // cancelled from this component.
                        await distributor.Distribute(factory, new TempFileService(_userTransientStorageProvider), null, outputFiles, _logger, CancellationToken.None);
                        // Disposes each output file's source stream once Distribute has returned.
                        outputFiles.ForEach(x => x.SourceStream.SafeDispose());

                        await InvokeAsync(async () => { await  _notificationService.ShowAlert("Information", "Send Complete"); });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading the output files or distributing them is shown to
                    // the user here instead of propagating out of Send.
                    await InvokeAsync(() => { _notificationService.ShowError(ex); });
                }
            });
        }
    }
}
