/*
 * Renders a preview of a distribution as an email, built by hand with RenderTreeBuilder. It shows
 * the subject, sender, To/Cc/Bcc lines, a priority banner and the HTML body in an iframe, followed
 * by Send and Test buttons. The fullscreen button flips ShowEmailFullScreen, and the EmailCss and
 * ButtonCss getters read that flag on the next render. Send works on a clone of Details and
 * creates a distributor from the preview job's metadata. It asks the user to confirm or to give a
 * test address, then distributes the job's output files on a background task and reports the
 * result through InvokeAsync.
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
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test
{
    public class EmailPreview : ComponentBase
    {
        [Inject] private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }
        [Inject] private ILogger _logger { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHost _pluginServiceProviderHost { get; set; }

        [Parameter] public RuntimeJobHistory PreviewJob { get; set; }
        [Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }
        [Parameter] public DistributionDetails Details { get; set; }

        /// <summary>
        /// Only the fullscreen button's handler changes this. Because that EventCallback is created
        /// with this component as receiver, the component re-renders after each click, so both CSS
        /// getters are evaluated again.
        /// </summary>
        public bool ShowEmailFullScreen { get; set; }

        public string EmailCss
        {
            get
            {
                if (!ShowEmailFullScreen)
                {
                    // When not fullscreen the class attribute becomes "test-distribution-container
                    // " with only a trailing space, which a browser ignores.
                    return "";
                }
                return "email-preview-fullscreen";
            }
        }

        public string ButtonCss
        {
            get
            {
                if (!ShowEmailFullScreen)
                {
                    return "fa-arrows-maximize";
                }
                return "fa-arrows-minimize";
            }
        }

        /// <summary>
        /// A missing key gives null, and AddContent with null renders nothing. Details and its
        /// DistributorFields must be set before the first render.
        /// </summary>
        private string GetField(string name) => Details.DistributorFields.GetValueOrDefault(name);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed constants so the renderer's diff can match frames between
            // renders. They must stay unique and in source order when markup is added.
            builder.AddMarkupContent(0, "<div class=\"category-row\"><div class=\"category-row-text\">Email</div></div>\r\n\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "test-distribution-container " + EmailCss);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "email-subject-line");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "email-subject");
            // AddContent encodes text, so HTML in the subject shows as literal characters rather
            // than markup.
            builder.AddContent(7, GetField("Subject"));
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n        ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "email-fullscreen-button");
            builder.OpenComponent<TelerikButton>(11);
            builder.AddComponentParameter(12, "Class", "icon-button");
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                ShowEmailFullScreen = !ShowEmailFullScreen;
            }));
            builder.AddComponentParameter(14, "Title", "Toggle Fullscreen");
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(16, "i");
                content.AddAttribute(17, "class", "fa far " + ButtonCss + " ");
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(18, "\r\n\r\n    ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "email-from");
            builder.AddContent(21, GetField("From"));
            builder.CloseElement();

            // Each address call gets its own outer sequence number. Inside, RenderAddress opens a
            // region that restarts numbering at 0, so the three calls reuse inner numbers without
            // clashing. The label is the visible text, while the second argument is the field key,
            // for example "To" reads key "TO".
            RenderAddress(builder, 22, "To", "TO");
            RenderAddress(builder, 23, "Cc", "CC");
            RenderAddress(builder, 24, "Bcc", "BCC");

            // Any other value, including a missing Priority field, shows no banner. The two
            // branches use different sequence numbers (25 and 26) so switching priority replaces
            // the frame.
            if (GetField("Priority") == "Low")
            {
                builder.AddMarkupContent(25, "<div class=\"email-priority-low\"><i class=\"fa far fa-info-circle\"></i>This message was sent with Low importance.</div>");
            }
            else if (GetField("Priority") == "High")
            {
                builder.AddMarkupContent(26, "<div class=\"email-priority-high\"><i class=\"fa far fa-info-circle\"></i>This message was sent with High importance.</div>");
            }

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "html-message");
            builder.OpenElement(29, "iframe");
            builder.AddAttribute(30, "height", "100%");
            builder.AddAttribute(31, "width", "100%");
            // The iframe renders the message as its own document, so the email's styles do not mix
            // with the page's CSS.
            builder.AddAttribute(32, "srcdoc", (object)GetHtmlMessage(Details, "Message"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(33, "\r\n\r\n");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "send-buttons");

            builder.OpenComponent<TelerikButton>(36);
            builder.AddComponentParameter(37, "Class", "icon-button");
            builder.AddComponentParameter(38, "FillMode", "link");
            // false means the production path, which asks for confirmation and keeps the original
            // recipients.
            builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Send(false)));
            builder.AddComponentParameter(40, "Title", "Distribute");
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(42, "<i class=\"fa far fa-paper-plane\"></i> Send\r\n    ");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(43, "\r\n    ");

            builder.OpenComponent<TelerikButton>(44);
            builder.AddComponentParameter(45, "Class", "icon-button");
            builder.AddComponentParameter(46, "FillMode", "link");
            // true means the test path, which prompts for one address and replaces all recipients
            // with it.
            builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Send(true)));
            builder.AddComponentParameter(48, "Title", "Send to a different location");
            builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(50, "<i class=\"fa far fa-magnifying-glass\"></i> Test...\r\n    ");
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderAddress(RenderTreeBuilder builder, int sequence, string label, string field)
        {
            builder.OpenRegion(sequence);
            var value = GetField(field);
            if (!string.IsNullOrEmpty(value))
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "email-address");
                // The label is concatenated into raw markup, while the value below is encoded, so
                // only literal labels should be passed here.
                builder.AddMarkupContent(2, "<div class=\"email-label\">" + label + "</div>");
                builder.AddContent(3, value);
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        private async Task Send(bool test)
        {
            // The edits below are made on details, and the distributor is loaded from details, not
            // from the Details parameter.
            var details = Details.Clone();
            // If no distributor can be created for this id, Send returns without any message to
            // the user.
            var distributor = _pluginServiceProviderHost.CreateDistributor(Details.DistributorId, new PropertyStorage(PreviewJob.JobModelRw.DistributorMetadata));

            if (distributor == null)
            {
                return;
            }

            if (distributor is ElneNia.SoltaRo.Plugin.Office365.Distribution.Email.EmailDistributor)
            {
                // Always disable combining all records together if testing the email distribution, as this is unsupported
                // when combining multiple records together that have different outputs
                details.DistributorFields["CombineEmails"] = false.ToString();
            }

            if (test)
            {
                // A cancelled prompt or an empty answer ends Send before anything is loaded or
                // sent.
                var email = await _notificationService.ShowPrompt("Test Data", "Enter Test Email Address", "", false);
                if (string.IsNullOrEmpty(email))
                {
                    return;
                }

                // Clear out the existing To, Cc, and Bcc emails and replace it with the provided test email
                details.DistributorFields["TO"] = email;
                // Cc and Bcc are blanked so that only the test address receives the message.
                details.DistributorFields["CC"] = String.Empty;
                details.DistributorFields["BCC"] = String.Empty;
            }
            else
            {
                // Answering no returns before the distributor is loaded.
                var confirm = await _notificationService.ShowConfirm(
                    "Confirmation",
                    "Are you sure you want to distribute these files to their production location?");
                if (!confirm)
                {
                    return;
                }
            }

            // This must come after the field overrides above so the distributor sees the test
            // address and the CombineEmails value.
            distributor.LoadFromDistributionDetails(details);

            // The distribution runs on a thread-pool task. Notifications are therefore sent back
            // through InvokeAsync onto the component's renderer context. Send awaits the task, so
            // the click handler finishes only after distribution ends.
            await Task.Run(async () =>
            {
                try
                {
                    // The stream factory is disposed when the try block exits, whether Distribute
                    // succeeds or throws.
                    using var streamFactory = new StreamFactory();
                    // Output files are looked up by the preview job's entry base path.
                    var files = JobExecutionDatabase.GetRuntimeJobOutputFiles(
                        PreviewJob.EntryBasePath);
                    await distributor.Distribute(
                        streamFactory,
                        new TempFileService(_userTransientStorageProvider),
                        null,
                        files,
                        _logger,
                        default);
                    // Each file's source stream is released after Distribute returns.
                    files.ForEach(x => x.SourceStream.SafeDispose());
                    await InvokeAsync(async () => await _notificationService.ShowAlert("Information", "Send Complete"));
                }
                catch (Exception ex)
                {
                    // Any exception raised in the try block, including one from the file lookup,
                    // is shown as an error instead of escaping the background task.
                    await InvokeAsync(() => _notificationService.ShowError(ex));
                }
            });
        }

        /// <summary>
        /// Inlines images: each ImageStreams name found in the HTML is replaced by a base64 PNG img
        /// tag. For example, with html "&lt;p&gt;logo1&lt;/p&gt;" and an entry named "logo1", the
        /// result is "&lt;p&gt;&lt;img src=\"data:image/png;base64,...\" /&gt;&lt;/p&gt;". Every
        /// occurrence of the name is replaced. The MIME type is always image/png, whatever the
        /// stream holds.
        /// </summary>
        public static MarkupString GetHtmlMessage(DistributionDetails details, string field)
        {
            // A missing field gives null here, and then no images are inserted.
            string html = details.DistributorFields.GetValueOrDefault(field);
            // With null html or no image streams, the value is returned unchanged, so a missing
            // field becomes a MarkupString over null.
            if (html != null && details.ImageStreams != null)
            {
                foreach (var (name, stream) in details.ImageStreams)
                {
                    if (html.Contains(name))
                    {
                        try
                        {
                            // An unreadable stream leaves its name in the HTML as plain text.
                            if (!stream.CanRead)
                                continue;
                            // If reading or encoding throws, the empty catch leaves the name in
                            // place and moves on to the next image.
                            string base64 = stream.ToBase64String();
                            var image = $"<img src=\"data:image/png;base64,{base64}\" />";
                            html = html.Replace(name, image);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // MarkupString marks the string as raw HTML. As the iframe's srcdoc value it is passed
            // through as the attribute text.
            return (MarkupString)html;
        }
    }
}
