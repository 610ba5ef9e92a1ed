/*
 * Shows one recorded HTTP exchange from an HTTP archive as a dialog. It lists the first entry's
 * request line, timings, headers, cookies, response status and any request or response bodies, and
 * it can download the whole archive as indented camel-case JSON. The render tree is built by hand.
 * BuildRenderTree wraps a MudDialog in an error component and fills the dialog's content and
 * action slots through RenderDialogContent and RenderDialogActions. Buttons call back into
 * clipboard writes, the file export, or closing the dialog through the cascaded dialog instance.
 * HttpArchiveEntry must be set and hold at least one entry before the content renders, because
 * every content section reads HarEntry.
 */
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.HttpRecorder.Repositories.HAR;
using ElneNia.Utils.Static;
using Newtonsoft.Json.Serialization;
using System.Text;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs;
public class HarLogDialog : ComponentBase
{
    [Inject]
    private ClipboardService _clipboardService { get; set; }

    [Inject]
    private IJSRuntime JsRuntime { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host; OnOK and OnCancel use it to end the dialog.
    /// </summary>
    [CascadingParameter]
    IMudDialogInstance MudDialog { get; set; }

    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public HttpArchive HttpArchiveEntry { get; set; }

    /// <summary>
    /// Evaluated again on each access and uses only the first entry; First() throws if the
    /// archive's entry list is empty.
    /// </summary>
    public Entry HarEntry => HttpArchiveEntry.Log.Entries.First();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders;
        // gaps such as 5 to 103 are harmless, but each literal must stay tied to one source
        // position.
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
        {
            errorBuilder.OpenComponent<MudBlazor.MudDialog>(2);
            errorBuilder.AddComponentParameter(3, "Class", "har-dialog");
            errorBuilder.AddComponentParameter(4, "Variant", "Variant.Filled");
            // MudDialog calls these method groups with its own builder, so the content and the
            // buttons render inside the dialog's slots.
            errorBuilder.AddAttribute(5, "DialogContent", (RenderFragment)RenderDialogContent);
            errorBuilder.AddAttribute(103, "DialogActions", (RenderFragment)RenderDialogActions);
            errorBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one har-body div holding the address, request and response sections, then a
    /// request-body and a response-body section, each only when its data is present.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "har-body");

        // Request line and address
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "har-section-container");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "har-method");
        builder.AddContent(12, HarEntry.Request.Method);
        builder.AddContent(13, " ");
        builder.AddContent(14, HarEntry.Request.HttpVersion);
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "har-url");
        builder.AddContent(18, HarEntry.Request.Url);
        // Reserves sequence numbers 20 to 23 for the copy button; the lambda reads the URL when
        // clicked, not when rendered.
        RenderCopyButton(builder, 20, () => { _clipboardService.WriteTextAsync(HarEntry.Request.Url.ToString()); });
        builder.CloseElement();
        builder.CloseElement();

        // Request details
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "har-section-container");
        builder.AddMarkupContent(27, "<div class=\"har-section-title\">Request</div>");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "har-timing");
        builder.AddContent(30, "Start: ");
        // The "g" format gives the culture's short date and short time, without seconds.
        builder.AddContent(31, HarEntry.StartedDateTime.ToString("g"));
        builder.CloseElement();
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "har-timing");
        builder.AddContent(35, "Send: ");
        builder.AddContent(36, HarEntry.Timings.Send);
        builder.AddContent(37, " ms. Receive: ");
        builder.AddContent(38, HarEntry.Timings.Receive);
        builder.AddContent(39, " ms. Wait: ");
        builder.AddContent(40, HarEntry.Timings.Wait);
        builder.AddContent(41, " ms.");
        builder.CloseElement();
        // The loop reuses the same sequence numbers on each pass, which is the expected pattern
        // for repeated frames; an empty header list renders nothing.
        foreach (var header in HarEntry.Request.Headers)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "har-header");
            builder.AddContent(44, header.Name);
            builder.AddContent(45, ": ");
            builder.AddContent(46, header.Value);
            builder.CloseElement();
        }
        foreach (var cookie in HarEntry.Request.Cookies)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "har-cookie");
            // The cookie object is added as content, so it appears as its string form.
            builder.AddContent(49, cookie);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Response details
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "har-section-container");
        builder.AddMarkupContent(53, "<div class=\"har-section-title\">Response</div>");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "har-status");
        builder.AddContent(56, HarEntry.Response.Status);
        builder.AddContent(57, " ");
        builder.AddContent(58, HarEntry.Response.StatusText);
        builder.AddContent(59, " ");
        builder.AddContent(60, HarEntry.Response.HttpVersion);
        builder.CloseElement();
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "har-url");
        builder.AddContent(64, HarEntry.Response.RedirectUrl);
        builder.CloseElement();
        foreach (var header in HarEntry.Response.Headers)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "har-header");
            builder.AddContent(67, header.Name);
            builder.AddContent(68, ": ");
            builder.AddContent(69, header.Value);
            builder.CloseElement();
        }
        foreach (var cookie in HarEntry.Response.Cookies)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "har-cookie");
            builder.AddContent(72, cookie);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Request body
        if (HarEntry.Request.PostData != null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "har-section-container");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "har-section-title");
            builder.AddContent(77, "Request Content - ");
            // The size label comes from the character length of the post text, converted to a
            // readable size.
            builder.AddContent(78, Utility.ConvertBytesToHumanReadable((long)HarEntry.Request.PostData.Text.Length));
            RenderCopyButton(builder, 80, () => { _clipboardService.WriteTextAsync(HarEntry.Request.PostData?.Text); });
            builder.CloseElement();
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "har-post-data");
            builder.AddContent(87, HarEntry.Request.PostData?.Text);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Response body
        if (HarEntry.Response.Content != null)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "har-section-container");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "har-section-title");
            builder.AddContent(92, "Response Content - ");
            // Unlike the request body, the response size comes from the Content.Size value rather
            // than from the text.
            builder.AddContent(93, Utility.ConvertBytesToHumanReadable(HarEntry.Response.Content.Size));
            RenderCopyButton(builder, 95, () => { _clipboardService.WriteTextAsync(HarEntry.Response.Content.Text); });
            builder.CloseElement();
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "har-response-data");
            builder.AddContent(102, HarEntry.Response.Content.Text);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders two submit-type buttons: Download exports the archive and Close ends the dialog with
    /// an OK result.
    /// </summary>
    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikButton>(104);
        builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDownloadClick));
        builder.AddComponentParameter(106, "ButtonType", Telerik.Blazor.ButtonType.Submit);
        builder.AddComponentParameter(107, "Icon", (object)"fa far fa-download");
        builder.AddAttribute(108, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(109, "Download")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(111);
        builder.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOK));
        builder.AddComponentParameter(113, "ButtonType", Telerik.Blazor.ButtonType.Submit);
        builder.AddAttribute(114, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(115, "Close")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes four consecutive sequence numbers, from sequence to sequence + 3. The callers start at
    /// 20, 80 and 95, so each range stays clear of the frames around it.
    /// </summary>
    private void RenderCopyButton(RenderTreeBuilder builder, int sequence, Action onCopy)
    {
        builder.OpenComponent<TelerikButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "FillMode", "flat");
        builder.AddComponentParameter(sequence + 2, "Icon", (object)"fa far fa-copy");
        // EventCallback.Factory binds the callback to this component, so a click triggers a
        // re-render of the dialog after the action runs.
        builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onCopy));
        builder.CloseComponent();
    }

    void OnCancel()
    {
        // Cancel ends the dialog without a data result, so a caller awaiting it sees a cancelled
        // result.
        MudDialog.Cancel();
    }

    void OnOK()
    {
        // The caller awaiting the dialog receives an OK result carrying Success = true.
        MudDialog.Close(DialogResult.Ok<CompleteEventArgs>(new CompleteEventArgs { Success = true }));
    }

    /// <summary>
    /// Serializes the whole archive, not only the first entry, with indented camel-case JSON and
    /// saves it as archive.har.
    /// </summary>
    Task OnDownloadClick()
    {
        try
        {            
            var serializerSettings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            // The camel-case resolver changes the property names to lower camel case on output.
            var json = JsonConvert.SerializeObject(HttpArchiveEntry, serializerSettings);
            var byteArray = Encoding.UTF8.GetBytes(json);
            FileExporter.Save(JsRuntime, byteArray, "application/json", "archive.har");
        }
        catch (Exception ex)
        {
            this._notificationService.ShowError(ex);
        }

        // All the work above runs synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enter closes with an OK result and Escape cancels; any other key does nothing.
    /// </summary>
    private void KeyUpHandler(KeyboardEventArgs arg)
    {
        if(arg.Key == "Enter")
        {
            this.OnOK();
        }

        if(arg.Key == "Escape")
        {
            this.OnCancel();
        }
    }


    /// <summary>
    /// The payload wrapped in the OK dialog result.
    /// </summary>
    public class CompleteEventArgs
    {
        public bool Success { get; set; }
    }
}
