/*
 * Renders a Blazor panel that shows the Google Drive account and folder path from a distribution's
 * fields. It offers two buttons that send a preview job's output files through a plugin
 * distributor. Both buttons call Send with a flag. The production path asks for confirmation,
 * while the test path prompts for an email and writes it over the impersonated account on the
 * object returned by Details.Clone. The upload runs on a background task, and its outcome is
 * passed back through InvokeAsync before being shown by the notification service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test
{
    public class GoogleDrivePreview: ComponentBase
    {
        /// <summary>
        /// Supplies the distributor metadata used to build the plugin and the EntryBasePath used to
        /// look up the output files to send.
        /// </summary>
        [Parameter] public RuntimeJobHistory PreviewJob { get; set; }
        [Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }
        /// <summary>
        /// Read on every render and on each send for the displayed fields, the distributor id and
        /// the details loaded into the distributor, so it must be set before the component renders.
        /// </summary>
        [Parameter] public DistributionDetails Details { get; set; }
        
        [Inject] private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }
        [Inject] private ILogger                       _logger                       { get; set; }
        [Inject] private IUserNotifyService            _notificationService          { get; set; }

        [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed literals because Blazor's diffing matches elements by
            // these numbers between renders; a new element needs its own unused number.
            builder.AddMarkupContent(0, "<div class=\"category-row\"><div class=\"category-row-text\">Google Drive</div></div>\r\n\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "test-distribution-container");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "distribution-field");
            builder.AddMarkupContent(5, "<div class=\"label\">Account</div>");
            // GetValueOrDefault yields null when the key is absent, and AddContent then renders an
            // empty field instead of throwing.
            builder.AddContent(6, Details.DistributorFields.GetValueOrDefault("ImpersonateEmail"));
            builder.CloseElement();

            builder.AddMarkupContent(7, "\r\n    ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "distribution-field");
            builder.AddMarkupContent(10, "<div class=\"label\">Path</div>");
            builder.AddContent(11, Details.DistributorFields.GetValueOrDefault("FolderPath"));
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(12, "\r\n\r\n");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "send-buttons");

            builder.OpenComponent<TelerikButton>(15);
            builder.AddComponentParameter(16, "Class", "icon-button");
            builder.AddComponentParameter(17, "FillMode", "link");
            // False selects the production send, which asks for confirmation before distributing.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Send(false)));
            builder.AddComponentParameter(19, "Title", "Distribute");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(21, "<i class=\"fa far fa-paper-plane\"></i> Send\r\n    ")));
            builder.CloseComponent();

            builder.AddMarkupContent(22, "\r\n    ");

            builder.OpenComponent<TelerikButton>(23);
            builder.AddComponentParameter(24, "Class", "icon-button");
            builder.AddComponentParameter(25, "FillMode", "link");
            // True selects the test send, which prompts for an account email to impersonate.
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Send(true)));
            builder.AddComponentParameter(27, "Title", "Send to a different location");
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(29, "<i class=\"fa far fa-magnifying-glass\"></i> Test...\r\n    ")));
            builder.CloseComponent();

            builder.CloseElement();
        }
        
        private async Task Send(bool test)
        {
            var details = Details.Clone();
         
            //call plugin
            var distributor = _pluginServiceProviderHost.CreateDistributor(Details.DistributorId, new PropertyStorage(PreviewJob.JobModelRw.DistributorMetadata));
            // If the plugin host cannot create a distributor for this id, the click does nothing
            // and the user gets no message.
            if (distributor == null) return;

            if (test)
            {
                var mail = await _notificationService.ShowPrompt("Test Data", "Enter Test Account Email");
                // A cancelled or empty prompt aborts before anything is loaded or sent.
                if (string.IsNullOrEmpty(mail)) return;
                // The test send differs from a production send only by the impersonated account on
                // the copied details.
                details.DistributorFields["ImpersonateEmail"] = mail;
            }
            else if (!await _notificationService.ShowConfirm("Confirmation",
                         "Are you sure you want to distribute these files to their production location?")) return;
            
            // Loads the distributor from the copy, after the prompt or confirmation, so it picks
            // up the test account.
            distributor.LoadFromDistributionDetails(details);

            // Moves the file lookup and upload off the component's synchronization context.
            // Because of this, the alerts below must go through InvokeAsync to reach the
            // renderer's dispatcher.
            await Task.Run(async () =>
            {
                try
                {
                    // The stream factory lives only for the duration of one distribution and is
                    // disposed when it ends, whether the send succeeds or fails.
                    using (var factory = new StreamFactory())
                    {
                        var files = JobExecutionDatabase.GetRuntimeJobOutputFiles(PreviewJob.EntryBasePath);
                        var tempFileStore = new TempFileService(_userTransientStorageProvider);

                        await distributor.Distribute(factory, tempFileStore, null, files, _logger, default);
                        files.ForEach(x => x.SourceStream.SafeDispose());
                        // Reached only after Distribute completes without throwing, so "Send
                        // Complete" appears only for a finished send.
                        await InvokeAsync(async () => await _notificationService.ShowAlert("Information", "Send Complete"));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the file lookup or the distribution is caught here and
                    // shown to the user. As a result, the awaited Task.Run, and with it Send,
                    // completes normally.
                    await InvokeAsync(() => { _notificationService.ShowError(ex); });
                }
            });
        }
    }
}
