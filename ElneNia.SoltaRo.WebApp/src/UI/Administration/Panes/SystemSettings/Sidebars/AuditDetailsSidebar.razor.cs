/*
 * Renders a sidebar that shows one audit log entry and lets the user step backwards and forwards
 * through a list of entries. BuildRenderTree draws a header with previous and next buttons around
 * the entry's timestamp, then a property list whose categories depend on whether the entry has
 * object context and changes. The navigation handlers replace AuditLogItem with a neighbour from
 * AuditData, and the next render redraws everything from that entry. A separate button builds a
 * plain-text report of the whole entry and shows it in a dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using TelerikButton = Telerik.Blazor.Components.TelerikButton;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars
{
    /// <summary>
    /// Builds its markup in code through RenderTreeBuilder rather than from Razor markup, so every
    /// element and component needs explicit sequence numbers.
    /// </summary>
    public class AuditDetailsSidebar : ComponentBase
    {
        /// <summary>
        /// The ordered list that the previous and next buttons walk through; AuditLogItem is
        /// located in it by IndexOf, so it should contain that exact entry.
        /// </summary>
        [Parameter]
        public List<AuditLogEntry> AuditData { get; set; }

        /// <summary>
        /// The entry being displayed. Rendering dereferences it without a null check, so it must be
        /// set before the first render. The navigation methods reassign it, and a parent render
        /// that passes a new value replaces it again.
        /// </summary>
        [Parameter]
        public AuditLogEntry AuditLogItem { get; set; }

        /// <summary>
        /// Used only to report an exception thrown while the report dialog is shown.
        /// </summary>
        [Inject]
        private ElneNia.SoltaRo.Web.Common.UI.Notification.IUserNotifyService _notificationService { get; set; }

        [Inject]
        private IDialogService _dialogService { get; set; }

        /// <summary>
        /// Emits the navigation header first and the property list below it, both at the top level
        /// of this component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "audit-controle-container");

            // Each button call runs inside its own region, so the helper's sequence numbers 0 to 6
            // restart in a separate space and the two calls do not collide with each other or with
            // the numbers used here.
            builder.OpenRegion(2);
            RenderNavigationButton(builder, "audit-previous", "Previous", "fa fas fa-arrow-alt-left", DoPrevious);
            builder.CloseRegion();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "audit-current");
            // The "f" format gives the long date with a short time in the current culture.
            builder.AddContent(5, AuditLogItem.Timestamp.ToString("f"));
            builder.CloseElement();

            builder.OpenRegion(6);
            RenderNavigationButton(builder, "audit-next", "Next", "fa fas fa-arrow-alt-right", DoNext);
            builder.CloseRegion();

            builder.CloseElement();

            builder.OpenComponent<PropertyListControls.PropertyList>(7);
            // The categories are passed as a RenderFragment, so the PropertyList component decides
            // where its child content appears.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderCategories);
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a flat Telerik button in a div carrying the given CSS class. The caller must open
        /// a region first because the sequence numbers here start at zero.
        /// </summary>
        private void RenderNavigationButton(RenderTreeBuilder builder, string cssClass, string title, string icon, Action onClick)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenComponent<TelerikButton>(2);
            // Binding the callback with this component as receiver makes Blazor re-render the
            // sidebar after the handler runs, which is what shows the newly selected entry.
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddComponentParameter(4, "FillMode", "flat");
            builder.AddComponentParameter(5, "Title", title);
            builder.AddComponentParameter(6, "Icon", icon);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The "Audit Entry" category is always rendered. "Object Information" appears only when
        /// ObjectContext exists, and "Modifications" appears only when that context also has at
        /// least one change.
        /// </summary>
        private void RenderCategories(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyListControls.Category>(0);
            builder.AddComponentParameter(1, "Title", "Audit Entry");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderEntryTitle);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderEntryRows);
            builder.CloseComponent();

            if (AuditLogItem.ObjectContext != null)
            {
                builder.OpenComponent<PropertyListControls.Category>(4);
                builder.AddComponentParameter(5, "Title", "Object Information");
                builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderObjectRows);
                builder.CloseComponent();

                if (AuditLogItem.ObjectContext.Changes != null && AuditLogItem.ObjectContext.Changes.Any())
                {
                    builder.OpenComponent<PropertyListControls.Category>(7);
                    builder.AddComponentParameter(8, "Title", "Modifications");
                    builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderChanges);
                    builder.CloseComponent();
                }
            }
        }

        private void RenderEntryTitle(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Title", "View Details");
            // The lambda reads AuditLogItem when the button is clicked, so the report describes
            // whichever entry is current at that moment.
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDownloadContent(AuditLogItem)));
            builder.AddComponentParameter(3, "Icon", "far fa-memo-circle-info");
            builder.CloseComponent();
        }

        /// <summary>
        /// The first three rows have titles and always appear, followed by one untitled row for
        /// each trace message.
        /// </summary>
        private void RenderEntryRows(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyListControls.Row>(0);
            builder.AddComponentParameter(1, "Title", "Object");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                // Null-conditional access is needed here because this category is drawn even
                // without object context. In that case the row shows only the " - " separator.
                rowBuilder.AddContent(0, AuditLogItem.ObjectContext?.Category);
                rowBuilder.AddContent(1, " - ");
                rowBuilder.AddContent(2, AuditLogItem.ObjectContext?.ObjectType);
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyListControls.Row>(3);
            builder.AddComponentParameter(4, "Title", "User");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenElement(0, "div");
                // The user's source appears only as a hover tooltip, while the visible text is the
                // user id.
                rowBuilder.AddAttribute(1, "title", AuditLogItem.User?.Source);
                rowBuilder.AddContent(2, AuditLogItem.User?.UserId);
                rowBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyListControls.Row>(6);
            builder.AddComponentParameter(7, "Title", "Description");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.AddContent(0, AuditLogItem.Message);
            }));
            builder.CloseComponent();

            // Every iteration reuses sequence numbers 9 and 10, and the diff matches these rows by
            // position.
            foreach (var trace in AuditLogItem.TraceMessages)
            {
                builder.OpenComponent<PropertyListControls.Row>(9);
                builder.AddAttribute(10, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenElement(0, "div");
                    rowBuilder.AddAttribute(1, "title", trace.Source);
                    rowBuilder.AddContent(2, trace.Message);
                    rowBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs only from inside the non-null ObjectContext branch of RenderCategories, which is
        /// why ObjectContext is dereferenced here without checks.
        /// </summary>
        private void RenderObjectRows(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyListControls.Row>(0);
            builder.AddComponentParameter(1, "Title", "Type");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenElement(0, "div");
                rowBuilder.AddAttribute(1, "title", AuditLogItem.ObjectContext.Source);
                rowBuilder.AddContent(2, AuditLogItem.ObjectContext.Category);
                rowBuilder.AddContent(3, " - ");
                rowBuilder.AddContent(4, AuditLogItem.ObjectContext.ObjectType);
                rowBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyListControls.Row>(3);
            builder.AddComponentParameter(4, "Title", "Name");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenElement(0, "div");
                // The filename is available only as a tooltip on the object name.
                rowBuilder.AddAttribute(1, "title", AuditLogItem.ObjectContext.Filename);
                rowBuilder.AddContent(2, AuditLogItem.ObjectContext.ObjectName);
                rowBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Produces two rows for each change: a title-only row holding the display name, then an
        /// untitled row showing the before and after values side by side.
        /// </summary>
        private void RenderChanges(RenderTreeBuilder builder)
        {
            foreach (var change in AuditLogItem.ObjectContext.Changes)
            {
                builder.OpenComponent<PropertyListControls.Row>(0);
                builder.AddComponentParameter(1, "Title", change.DisplayName);
                builder.CloseComponent();

                builder.OpenComponent<PropertyListControls.Row>(2);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenElement(0, "div");
                    rowBuilder.AddAttribute(1, "class", "changes-list");

                    rowBuilder.OpenElement(2, "div");
                    rowBuilder.AddAttribute(3, "class", "change-before");
                    rowBuilder.AddAttribute(4, "title", change.Before);
                    // Long values are truncated to 80 characters for display, while the title
                    // attribute keeps the full value on hover.
                    rowBuilder.AddContent(5, StringExtensions.Truncate(change.Before, 80));
                    rowBuilder.CloseElement();

                    rowBuilder.OpenElement(6, "div");
                    rowBuilder.AddAttribute(7, "class", "change-after");
                    rowBuilder.AddAttribute(8, "title", change.After);
                    rowBuilder.AddContent(9, StringExtensions.Truncate(change.After, 80));
                    rowBuilder.CloseElement();

                    rowBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Assembles a sectioned plain-text report of the entry and hands it to the dialog
        /// overload. The environment, user and object sections are skipped when their source is
        /// null, but the TRACE heading is always written.
        /// </summary>
        private async Task OnDownloadContent(AuditLogEntry auditLogItem)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Timestamp: {auditLogItem.Timestamp}");
            sb.AppendLine($"Type: {auditLogItem.Type}");
            sb.AppendLine($"Message: {auditLogItem.Message}");
            sb.AppendLine("");

            if (auditLogItem.Environment != null)
            {
                sb.AppendLine("ENVIRONMENT");
                sb.AppendLine($"  Application: {auditLogItem.Environment.Application}");
                sb.AppendLine($"  ApplicationIdentity: {auditLogItem.Environment.ApplicationIdentity}");
                sb.AppendLine($"  HostingType: {auditLogItem.Environment.HostingType}");
                sb.AppendLine($"  MachineName: {auditLogItem.Environment.MachineName}");
                sb.AppendLine("");
            }

            if (auditLogItem.User != null)
            {
                sb.AppendLine("USER");
                sb.AppendLine($"  MappedUserId: {auditLogItem.User.UserId}");
                sb.AppendLine($"  CustomerId: {auditLogItem.User.CustomerId}");
                sb.AppendLine($"  TransactionId: {auditLogItem.User.TransactionId}");
                sb.AppendLine($"  Source: {auditLogItem.User.Source}");
                sb.AppendLine("");
            }

            sb.AppendLine("TRACE");
            foreach (var data in auditLogItem.TraceMessages)
            {
                sb.AppendLine(data.Message);
                sb.AppendLine(data.Source);
                sb.AppendLine("");
            }
            sb.AppendLine("");

            if (auditLogItem.ObjectContext != null)
            {
                sb.AppendLine("OBJECT");
                sb.AppendLine($"  Filename: {auditLogItem.ObjectContext.Filename}");
                sb.AppendLine($"  Category: {auditLogItem.ObjectContext.Category}");
                sb.AppendLine($"  ObjectName: {auditLogItem.ObjectContext.ObjectName}");
                sb.AppendLine($"  ObjectType: {auditLogItem.ObjectContext.ObjectType}");
                sb.AppendLine($"  Source: {auditLogItem.ObjectContext.Source}");
                sb.AppendLine("");

                // Unlike the on-screen Modifications category, this writes a CHANGES heading
                // whenever the list is non-null, even if it is empty, and it uses PropertyName
                // rather than DisplayName.
                if (auditLogItem.ObjectContext.Changes != null)
                {
                    sb.AppendLine("CHANGES");
                    foreach (var change in auditLogItem.ObjectContext.Changes)
                    {
                        sb.AppendLine($"{change.PropertyName}");
                        sb.AppendLine($"{change.Before}");
                        sb.AppendLine("-- changed to --");
                        sb.AppendLine($"{change.After}");
                        sb.AppendLine("");
                    }
                    sb.AppendLine("");

                }
                sb.AppendLine("Previous Item");
                // A string item is taken as already serialized text and is used unchanged. Any
                // other value, including null, is serialized to JSON with Newtonsoft.
                string previousJson = auditLogItem.ObjectContext.OldItem is string ? auditLogItem.ObjectContext.OldItem?.ToString() : JsonConvert.SerializeObject(auditLogItem.ObjectContext.OldItem);
                string newJson = auditLogItem.ObjectContext.NewItem is string ? auditLogItem.ObjectContext.NewItem?.ToString() : JsonConvert.SerializeObject(auditLogItem.ObjectContext.NewItem);
                
                try
                {
                    // Parses the text and re-serializes it with indentation to pretty-print it;
                    // for example, a compact string such as {"a":1} becomes a multi-line object.
                    // Text that is not valid JSON throws, and the catch writes it unchanged
                    // instead.
                    sb.AppendLine(JsonConvert.SerializeObject(JsonConvert.DeserializeObject(previousJson), Formatting.Indented));
                }
                catch (Exception)
                {
                    sb.AppendLine(previousJson);
                }
                sb.AppendLine("");

                sb.AppendLine("New Item");
                try
                {
                    sb.AppendLine(JsonConvert.SerializeObject(JsonConvert.DeserializeObject(newJson), Formatting.Indented));
                }
                catch (Exception)
                {
                    sb.AppendLine(newJson);
                }
                sb.AppendLine("");

            }

            // In the file name the day comes before the month, and the month has no leading zero.
            await OnDownloadContent($"Audit_{auditLogItem.Timestamp.ToString("yyyy-dd-M--HH-mm-ss")}", sb.ToString());
        }

        /// <summary>
        /// Shows LogReportDialog with the report as its body and a .txt filename suggestion.
        /// Awaiting the dialog's Result means this task completes only when the dialog closes.
        /// </summary>
        private async Task OnDownloadContent(string name, string data)
        {
            try
            {
                var result = await (await _dialogService.ShowAsync<LogReportDialog>(name, new DialogParameters
                    {
                        { "Filename", $"{name}.txt"},
                        { "Body", data}
                    }, new DialogOptions
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true,

                    })).Result;
            }
            catch (Exception e)
            {
                // Any failure while opening or awaiting the dialog is reported to the user instead
                // of propagating out of the click handler.
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Moves to the preceding entry and stays on the first one at the start. If the current
        /// entry is not in the list, IndexOf returns -1, and Math.Max clamps -2 to 0, which selects
        /// the first entry.
        /// </summary>
        private void DoPrevious()
        {
            var curIndex = AuditData.IndexOf(AuditLogItem);
            AuditLogItem = AuditData[Math.Max(0, curIndex - 1)];
        }

        /// <summary>
        /// Moves to the following entry and stays on the last one at the end. An entry missing from
        /// the list gives IndexOf -1, so curIndex + 1 is 0, which selects the first entry.
        /// </summary>
        private void DoNext()
        {
            var curIndex = AuditData.IndexOf(AuditLogItem);
            AuditLogItem = AuditData[Math.Min(AuditData.Count - 1, curIndex + 1)];
        }
    }
}
