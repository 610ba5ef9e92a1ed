/*
 * Shows a data-collection activity entry in a modal dialog as raw JSON and lets the user download
 * or dismiss it. BuildRenderTree wraps a MudDialog in the ErrorView component and hands the
 * dialog's content and action slots to BuildDialogContent and BuildDialogActions. The content
 * shows two serialized blocks, first the whole Entry and then Entry.DataObjects alone, both with
 * KnownTypesBinder.JsonSettings, and the Download button saves that second block to a file. Close,
 * Enter and Escape end the dialog through the cascaded MudDialog instance, so that instance and a
 * non-null Entry must both be present.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;
using System;
using System.Text;
using System.Threading.Tasks;
using ErrorView = ElneNia.SoltaRo.Web.Common.UI.Error;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode.Dialogs
{
    public class ActivityDataDialog : ComponentBase
    {
        /// <summary>
        /// Payload returned when the dialog closes through OnOK, where Success is set to true; a
        /// cancel returns no payload at all.
        /// </summary>
        public class CompleteEventArgs
        {
            public bool Success { get; set; }
        }
        /// <summary>
        /// Supplied by the enclosing dialog host; OnOK and OnCancel dereference it, so the
        /// component only works when opened as a dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }


        [Parameter]
        public DataCollectionActivityModel Entry { get; set; }


        [Inject]
        private IJSRuntime JsRuntime { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ErrorView>(0);
            // Sequence numbers are literal constants so the renderer can match frames between
            // renders, and they must stay fixed for each call site.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudBlazor.MudDialog>(2);
                content.AddComponentParameter(3, "Class", "log-report-dialog");
                content.AddAttribute(4, "DialogContent", (RenderFragment)BuildDialogContent);
                content.AddAttribute(18, "DialogActions", (RenderFragment)BuildDialogActions);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder body)
        {
            body.OpenElement(5, "pre");
            body.AddAttribute(6, "class", "log-report-body");
            // KeyUpHandler is attached to both the pre and its inner code element, so Enter or
            // Escape typed while the block has focus closes or cancels the dialog.
            body.AddAttribute(7, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUpHandler));
            body.OpenElement(8, "code");
            body.AddAttribute(9, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUpHandler));
            // Full entry including its metadata; the second block holds only DataObjects, which is
            // what the Download button saves, and it throws if Entry is null.
            body.AddContent(10, JsonConvert.SerializeObject(Entry, KnownTypesBinder.JsonSettings));
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(11, "\n");
            body.OpenElement(12, "pre");
            body.AddAttribute(13, "class", "log-report-body");
            body.AddAttribute(14, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUpHandler));
            body.OpenElement(15, "code");
            body.AddAttribute(16, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUpHandler));
            body.AddContent(17, JsonConvert.SerializeObject(Entry.DataObjects, KnownTypesBinder.JsonSettings));
            body.CloseElement();
            body.CloseElement();
        }

        private void BuildDialogActions(RenderTreeBuilder actions)
        {
            actions.OpenComponent<TelerikButton>(19);
            actions.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnDownloadClick)));
            actions.AddComponentParameter(21, "ButtonType", Telerik.Blazor.ButtonType.Submit);
            actions.AddComponentParameter(22, "Icon", "fa far fa-download");
            actions.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, "Download")));
            actions.CloseComponent();
            actions.AddMarkupContent(25, "\n");
            actions.OpenComponent<TelerikButton>(26);
            actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(OnOK)));
            actions.AddComponentParameter(28, "ButtonType", Telerik.Blazor.ButtonType.Submit);
            actions.AddAttribute(29, "ChildContent", (RenderFragment)(label => label.AddContent(30, "Close")));
            actions.CloseComponent();
        }

        void OnCancel()
        {
            MudDialog.Cancel();
        }

        void OnOK()
        {
            MudDialog.Close(DialogResult.Ok(new CompleteEventArgs()
            {
                Success = true
            }));
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; any failure in serializing, naming or
        /// saving is shown through the notification service rather than thrown back to the button.
        /// </summary>
        private Task OnDownloadClick()
        {
            try
            {
                // Combines Category, the creation time down to milliseconds and a fixed suffix; a
                // time of 14:05:09.123 contributes 14-05-09-123, and the .json extension is what
                // the MIME lookup below works from.
                string fileName = $"{Entry.Category}_{Entry.CreatedTime:yyyy-MM-dd_HH-mm-ss-fff}_activity.json";
                byte[] txtBytes = Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(Entry.DataObjects, KnownTypesBinder.JsonSettings)
                );
                string mimeType = ContentTypeUtil.Instance.GetMimeType(fileName);

                FileExporter.Save(this.JsRuntime, txtBytes, mimeType, fileName);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Keys other than Enter and Escape are ignored.
        /// </summary>
        void KeyUpHandler(KeyboardEventArgs arg)
        {
            if (arg.Key == "Enter")
                OnOK();

            if (arg.Key == "Escape")
                OnCancel();
        }
    }
}
