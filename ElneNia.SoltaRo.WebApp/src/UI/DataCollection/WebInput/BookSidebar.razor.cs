/*
 * Renders the collapsible details sidebar beside a workbook-based input form and runs the form's
 * workflow actions. BuildRenderTree builds the markup by hand and uses ShowDetails to choose
 * between a thin collapsed strip and the full panel. The full panel shows a lock warning or a
 * workflow message, a settings menu for system-message display, and a bottom tab strip.
 * UserOwnsForm, which combines the caller's role, the form's current stage and the lock flag,
 * decides whether the Changes and Validation tabs, the comment box and the Submit, Approve and
 * Reject buttons appear. Each action asks for confirmation through the notification service, then
 * calls the data collection service with the session's contact id, and any exception is shown as
 * an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;
using ElneNia.Utils.Static.LinqExtensions;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using CommonUI = ElneNia.SoltaRo.Web.Common.UI;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput
{
    /// <summary>
    /// The parent supplies the parameters. Book, InputForm, ViewOptions and DataFrameItems are used
    /// during rendering without null checks, so they must be set before the first render.
    /// </summary>
    public class BookSidebar : ComponentBase
    {
        [Parameter] public string ProjectId { get; set; } = null!;
        [Parameter] public string FormId { get; set; } = null!;

        [Parameter] public OwnerTypeEnum UserType { get; set; }

        [Parameter] public ContributionViewOptions ViewOptions { get; set; } = null!;

        [Parameter] public XlBook Book { get; set; } = null!;

        [Parameter] public InputForm InputForm { get; set; } = null!;
        [Parameter] public bool InputFormLocked { get; set; }

        [Parameter] public bool RequireApprovals { get; set; }

        [Parameter] public DataFrameItems DataFrameItems { get; set; } = null!;

        /// <summary>
        /// Bound two-way to the Status tab text area and sent as the comment by Submit, Approve and
        /// Reject. It starts as null and keeps its text after an action; Recall and Unlock do not
        /// send it.
        /// </summary>
        public string NewComment { get; set; } = null!;
        /// <summary>
        /// Starts as true, so the full panel is shown on the first render.
        /// </summary>
        public bool ShowDetails { get; set; } = true;

        /// <summary>
        /// True only when the form is unlocked and sits in the stage that matches the caller's
        /// role. For example, a Contributor is true when BelongsToContributor is set, and an
        /// Approver is true when BelongsToApprover is set. Any other role is always false.
        /// </summary>
        public bool UserOwnsForm => !InputFormLocked && 
                                    ((UserType == OwnerTypeEnum.Contributor && InputForm.BelongsToContributor) ||
                                     (UserType == OwnerTypeEnum.Approver && InputForm.BelongsToApprover));

        [Inject] private IContactService _contactService { get; set; } = null!;
        /// <summary>
        /// Filled once in OnInitialized and keyed by contact Id. Every history FrameViewModel gets
        /// this same dictionary. ToDictionary throws if two contacts share an Id.
        /// </summary>
        private Dictionary<string, ContactModel>? _contacts;
        [Inject] private IUserSession _userSession { get; set; } = null!;

        [Inject] private IDataCollectionService _dataCollectionService { get; set; } = null!;

        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
        protected override void OnInitialized()
        {
            // Contacts are loaded once per component instance, so contacts added later do not
            // appear until the component is created again.
            _contacts = _contactService.GetContacts().ToDictionary(x => x.Id, x => x);

            base.OnInitialized();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole sidebar sits inside the shared Error component. The ChildContent fragment
            // runs again on each render and picks the collapsed or full view from the current
            // ShowDetails.
            builder.OpenComponent<CommonUI.Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                if (ShowDetails)
                    RenderDetails(content);
                else
                    RenderCollapsed(content);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The collapsed strip is clickable as a whole and expands the panel. Its sequence numbers
        /// start at 166 so they do not overlap those of the full view.
        /// </summary>
        private void RenderCollapsed(RenderTreeBuilder builder)
        {
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "datacollection-sidebar-container-collapsed component-container");
            builder.AddAttribute(168, "onclick", (Action)TogglePreview);
            builder.AddMarkupContent(169,
                "<div class=\"component-inner\"><div class=\"component-header\">" +
                "<i class=\"preview-button fa fas fa-angles-left\" title=\"Show/Hide Details\"></i>" +
                "<div class=\"preview-label\">Details</div></div></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the full panel in three parts: a header whose title text and arrow button both
        /// call TogglePreview, a warning and settings row, and the tab strip. The nested Open and
        /// Close calls must stay balanced, with the last two closes ending the inner and outer
        /// divs.
        /// </summary>
        private void RenderDetails(RenderTreeBuilder builder)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "datacollection-sidebar-container component-container");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "component-inner");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "component-header");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "component-title");
            builder.AddAttribute(10, "onclick", (Action)TogglePreview);
            builder.AddContent(11, "Details");
            builder.CloseElement();
            builder.OpenComponent<TelerikButton>(13);
            builder.AddComponentParameter(14, "Class", "component-help-button");
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(icon =>
                icon.AddMarkupContent(17, "<i title=\"Show/Hide Preview\" class=\"fa fas fa-angles-right\"></i>")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sidebar-header");
            // A locked form shows a fixed warning with an Unlock Form link to ForceUnlockForm in
            // place of the workflow message, so GetWorkflowMessage is only called here when the
            // form is unlocked.
            if (InputFormLocked)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "warnings-header");
                builder.AddContent(23, "Form Locked. This form is being edited by another user. ");
                builder.OpenComponent<TelerikButton>(24);
                builder.AddComponentParameter(25, "FillMode", "link");
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ForceUnlockForm));
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(label => label.AddContent(28, "Unlock Form")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "warnings-header");
                builder.AddContent(31, GetWorkflowMessage());
                builder.CloseElement();
            }

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "sidebar-button-header");
            // The cog dropdown takes its items from RenderViewOptionItems, which runs again on
            // each render so the item labels follow the current ViewOptions.
            builder.OpenComponent<TelerikDropDownButton>(34);
            builder.AddComponentParameter(35, "FillMode", "flat");
            builder.AddAttribute(36, "DropDownButtonContent", (RenderFragment)(icon =>
                icon.AddMarkupContent(37, "<i class=\"fa far fa-cog\"></i>")));
            builder.AddAttribute(38, "DropDownButtonItems", (RenderFragment)RenderViewOptionItems);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<TelerikTabStrip>(53);
            builder.AddComponentParameter(54, "TabPosition", TabPosition.Bottom);
            builder.AddAttribute(55, "ChildContent", (RenderFragment)RenderTabs);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// When system messages are shown, the menu lists Hide and a Group or Ungroup item. When
        /// they are hidden, it lists only Show. The early return keeps the Show item out of the
        /// first case, so grouping can only be changed while the messages are visible.
        /// </summary>
        private void RenderViewOptionItems(RenderTreeBuilder builder)
        {
            if (ViewOptions.ShowSystemRefreshFrames)
            {
                builder.OpenComponent<DropDownButtonItem>(39);
                builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowSystemRefresh));
                builder.AddAttribute(41, "ChildContent", (RenderFragment)(label => label.AddContent(42, "Hide System Messages")));
                builder.CloseComponent();

                builder.OpenComponent<DropDownButtonItem>(44);
                builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGroupSystemRefresh));
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(47, ViewOptions.GroupSystemRefreshFrames ? "Ungroup System Messages" : "Group System Messages")));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<DropDownButtonItem>(48);
            builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowSystemRefresh));
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(label => label.AddContent(51, "Show System Messages")));
            builder.CloseComponent();
        }

        private void RenderTabs(RenderTreeBuilder builder)
        {
            // The Status tab is always present. The Changes and Validation tabs are added only
            // when UserOwnsForm is true, so viewers, and owners of a locked form, see a single
            // tab.
            builder.OpenComponent<TabStripTab>(56);
            builder.AddComponentParameter(57, "Title", "Status");
            builder.AddAttribute(58, "Content", (RenderFragment)RenderStatusTab);
            builder.CloseComponent();

            if (!UserOwnsForm)
                return;

            builder.OpenComponent<TabStripTab>(95);
            builder.AddAttribute(96, "HeaderTemplate", (RenderFragment)(header =>
            {
                // The count is recomputed on every header render by scanning every cell of every
                // sheet. With 3 modified cells the badge shows 3. With 0 cells the class becomes
                // "app-badge  hidden" and the badge is hidden.
                var changeCount = ModifiedCells.Count;
                header.AddMarkupContent(97, "Changes ");
                header.OpenElement(98, "span");
                header.AddAttribute(99, "class", "app-badge " + (changeCount > 0 ? " " : " hidden"));
                header.AddContent(100, changeCount);
                header.CloseElement();
            }));
            builder.AddAttribute(101, "Content", (RenderFragment)RenderChangesTab);
            builder.CloseComponent();

            builder.OpenComponent<TabStripTab>(131);
            builder.AddAttribute(132, "HeaderTemplate", (RenderFragment)(header =>
            {
                // Counts cells with at least one validation error, not the error messages
                // themselves. A cell with two errors adds 1 to the badge.
                var errorCount = ValidationErrors.Count;
                header.AddMarkupContent(133, "Validation ");
                header.OpenElement(134, "span");
                header.AddAttribute(135, "class", "app-badge " + (errorCount > 0 ? " " : " hidden"));
                header.AddContent(136, errorCount);
                header.CloseElement();
            }));
            builder.AddAttribute(137, "Content", (RenderFragment)RenderValidationTab);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lists one WorkflowFrameEntryView per history frame, in the order
        /// DataFrameItems.HistoryFrames returns them. Below the list it adds the comment box and
        /// role buttons for the owner, or a Recall button where that applies.
        /// </summary>
        private void RenderStatusTab(RenderTreeBuilder builder)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "tabstrip-workflow");

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "datacollection-frame-entries-container");
            foreach (var frame in DataFrameItems.HistoryFrames)
            {
                builder.OpenComponent<WorkflowFrameEntryView>(63);
                builder.AddComponentParameter(64, "FrameView", new FrameViewModel(frame, _contacts));
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (UserOwnsForm)
            {
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "submit-message");
                builder.OpenComponent<TelerikTextArea>(67);
                builder.AddComponentParameter(68, "Placeholder", "Enter any comments here...");
                builder.AddComponentParameter(69, "Value", NewComment);
                builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<string>(this, value => NewComment = value));
                builder.AddComponentParameter(71, "ValueExpression", (Expression<Func<string>>)(() => NewComment));
                builder.CloseComponent();
                builder.CloseElement();

                // An owner with a role other than Contributor or Approver gets the comment box but
                // no buttons. UserOwnsForm makes that case unreachable as the code stands.
                if (UserType == OwnerTypeEnum.Contributor)
                {
                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "submit-buttons");
                    RenderActionButton(builder, 74, "Submit", OnPostSubmit);
                    builder.CloseElement();
                }
                else if (UserType == OwnerTypeEnum.Approver)
                {
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "submit-buttons");
                    RenderActionButton(builder, 80, "Approve", OnPostApprove);
                    RenderActionButton(builder, 85, "Reject", OnPostReject);
                    builder.CloseElement();
                }
            }
            else if ((UserType == OwnerTypeEnum.Contributor && InputForm.BelongsToApprover) ||
                     (UserType == OwnerTypeEnum.Approver && InputForm.IsApproved))
            {
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "submit-buttons");
                RenderActionButton(builder, 91, "Recall Form", OnPostRecall);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Uses three sequence numbers: sequence for the button, sequence+1 for OnClick and
        /// sequence+2 for the label. Callers space their sequences so these do not collide; Approve
        /// uses 80 to 82 and Reject uses 85 to 87. The label uses sequence 0 because it lives in
        /// its own fragment.
        /// </summary>
        private void RenderActionButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick)
        {
            builder.OpenComponent<TelerikButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(label => label.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders nothing unless the book reports unsaved changes. Otherwise it adds one category
        /// per modified sheet, and for each modified cell a header row with the cell's Tuple and a
        /// value row with an undo button.
        /// </summary>
        private void RenderChangesTab(RenderTreeBuilder builder)
        {
            if (!Book.HasUnsavedChanges)
                return;

            builder.OpenComponent<PropertyListControls.PropertyList>(102);
            builder.AddComponentParameter(103, "AdditionalClass", "warnings-container");
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(list =>
            {
                // The sheets and cells are copied into lists when the fragment runs, so undoing a
                // cell during this render does not change the sequence being enumerated.
                foreach (var sheet in Book.Sheets.Where(x => x.HasModifications).ToList())
                {
                    var modifiedCells = sheet.GetAllCells().Where(x => x.IsModified).ToList();

                    list.OpenComponent<PropertyListControls.Category>(105);
                    list.AddComponentParameter(106, "Title", "Page: " + sheet.Name);
                    list.AddAttribute(107, "ChildContent", (RenderFragment)(category =>
                    {
                        foreach (var xlCell in modifiedCells)
                        {
                            category.OpenComponent<PropertyListControls.Row>(108);
                            category.AddComponentParameter(109, "AdditionalClass", "warnings-cell-header");
                            category.AddAttribute(110, "ChildContent", (RenderFragment)(row =>
                                RenderCellText(row, xlCell, xlCell.Tuple.Split("####", StringSplitOptions.None).ToDelimitedList(", "))));
                            category.CloseComponent();

                            category.OpenComponent<PropertyListControls.Row>(116);
                            category.AddComponentParameter(117, "AdditionalClass", "warnings-cell-value");
                            category.AddAttribute(118, "CommandContent", (RenderFragment)(row => RenderUndoButton(row, xlCell)));
                            category.AddAttribute(125, "ChildContent", (RenderFragment)(row => RenderCellText(row, xlCell, xlCell.DisplayValue)));
                            category.CloseComponent();
                        }
                    }));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderValidationTab(RenderTreeBuilder builder)
        {
            // Renders nothing unless the book has validation errors. Otherwise it shows a notice,
            // then one category per sheet that has errors.
            if (!Book.HasValidationErrors)
                return;

            builder.AddMarkupContent(138, "<div class=\"warnings-header\">The following issues need to be corrected before submitting.</div>");
            builder.OpenComponent<PropertyListControls.PropertyList>(139);
            builder.AddComponentParameter(140, "AdditionalClass", "warnings-container");
            builder.AddAttribute(141, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var sheet in Book.Sheets.Where(x => x.HasValidationErrors).ToList())
                {
                    var validationErrors = sheet.GetAllCells().Where(x => x.HasValidationErrors).ToList();

                    list.OpenComponent<PropertyListControls.Category>(142);
                    list.AddComponentParameter(143, "Title", "Page: " + sheet.Name);
                    list.AddAttribute(144, "ChildContent", (RenderFragment)(category =>
                    {
                        foreach (var xlCell in validationErrors)
                        {
                            // Each failing cell gets a header row with its display value and an
                            // undo button. One row per validation message follows, each message
                            // sharing the cell's hover highlighting.
                            category.OpenComponent<PropertyListControls.Row>(145);
                            category.AddComponentParameter(146, "AdditionalClass", "warnings-cell-header");
                            category.AddAttribute(147, "CommandContent", (RenderFragment)(row => RenderUndoButton(row, xlCell)));
                            category.AddAttribute(154, "ChildContent", (RenderFragment)(row => RenderCellText(row, xlCell, xlCell.DisplayValue)));
                            category.CloseComponent();

                            foreach (var validationError in xlCell.ValidationErrors)
                            {
                                category.OpenComponent<PropertyListControls.Row>(159);
                                category.AddComponentParameter(160, "AdditionalClass", "warnings-cell-error");
                                category.AddAttribute(161, "ChildContent", (RenderFragment)(row => RenderCellText(row, xlCell, validationError)));
                                category.CloseComponent();
                            }
                        }
                    }));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps text in a span whose mouse enter and leave handlers set and clear the cell's
        /// HighlightCell, so hovering a row marks its cell. The sequence numbers are local to the
        /// caller's fragment.
        /// </summary>
        private void RenderCellText(RenderTreeBuilder builder, XlCell xlCell, string text)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellMouseEnter(xlCell)));
            builder.AddAttribute(2, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellMouseLeave(xlCell)));
            builder.AddContent(3, text);
            builder.CloseElement();
        }

        /// <summary>
        /// The undo button calls the cell's own UndoChanges. Because the callback targets this
        /// component, the component re-renders afterwards, so the lists and badges drop the undone
        /// cell.
        /// </summary>
        private void RenderUndoButton(RenderTreeBuilder builder, XlCell xlCell)
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Class", "component-help-button");
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoChanges(xlCell)));
            builder.AddComponentParameter(3, "Title", "Undo Changes");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(icon =>
                icon.AddMarkupContent(5, "<i title=\"Undo Changes\" class=\"fa fas fa-rotate-left\"></i>")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Rebuilt from every cell of every sheet on each access and never cached. The Changes
        /// header reads it on every render.
        /// </summary>
        public List<XlCell> ModifiedCells =>
            Book.Sheets.SelectMany(x => x.GetAllCells().Where(y => y.IsModified)).ToList();

        /// <summary>
        /// Same full scan as ModifiedCells, keeping cells with any validation error.
        /// </summary>
        public List<XlCell> ValidationErrors =>
            Book.Sheets.SelectMany(x => x.GetAllCells().Where(y => y.HasValidationErrors)).ToList();

        /// <summary>
        /// Chooses the text first by role, then by the first matching stage, checked in this order:
        /// contributor, approver, approved. RequireApprovals only changes the approver-stage text
        /// for Contributor and Unknown roles; when it is false, that text reads "The form has been
        /// submitted." Any other role, or no matching stage, returns an empty string. For example,
        /// an Approver whose form BelongsToContributor gets the contributor-review text.
        /// </summary>
        public string GetWorkflowMessage()
        {
            if (UserType == OwnerTypeEnum.Contributor)
            {
                if (InputForm.BelongsToContributor)
                {
                    return InputFormLocked 
                        ? "Form Locked. This form is being edited by another user." 
                        : "Please fill out the form and submit your changes.";
                }

                if (InputForm.BelongsToApprover)
                    return RequireApprovals ? "The form is currently being reviewed by an approver." : "The form has been submitted.";

                if (InputForm.IsApproved)
                    return "The form has been approved.";
            }

            if (UserType == OwnerTypeEnum.Approver)
            {
                if (InputForm.BelongsToContributor)
                    return "The form is currently being reviewed by a contributor.";

                if (InputForm.BelongsToApprover)
                {
                    return InputFormLocked 
                        ? "Form Locked. This form is being edited by another user." 
                        : "Please review the form and approve or reject the changes.";
                }

                if (InputForm.IsApproved)
                    return "The form has been approved.";
            }

            if (UserType == OwnerTypeEnum.Unknown)
            {
                if (InputForm.BelongsToContributor)
                    return "The form is currently being reviewed by a contributor.";

                if (InputForm.BelongsToApprover)
                    return RequireApprovals ? "The form is currently being reviewed by an approver." : "The form has been submitted.";

                if (InputForm.IsApproved)
                    return "The form has been approved.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Flipping ShowDetails and calling StateHasChanged makes BuildRenderTree switch between
        /// the collapsed and full views.
        /// </summary>
        private void TogglePreview()
        {
            ShowDetails = !ShowDetails;
            StateHasChanged();
        }

        /// <summary>
        /// Synchronous work wrapped in a completed Task so it fits the EventCallback factory.
        /// </summary>
        private Task UndoChanges(XlCell xlCell)
        {
            xlCell.UndoChanges();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Setting HighlightCell on the shared XlCell lets other views that read the cell mark it
        /// while the pointer is over its row.
        /// </summary>
        private Task OnCellMouseEnter(XlCell xlCell)
        {
            xlCell.HighlightCell = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the highlight set by OnCellMouseEnter when the pointer leaves the row.
        /// </summary>
        private Task OnCellMouseLeave(XlCell xlCell)
        {
            xlCell.HighlightCell = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancelling the confirmation returns without calling the service. The session's contact
        /// id is passed as both the first and the fourth argument, and the current NewComment goes
        /// with it. Errors from the dialog or from SubmitForm are caught and shown, not thrown.
        /// </summary>
        private async Task OnPostSubmit()
        {
            try
            {
                var result = await _notificationService.ShowConfirm("Submit Form", "Are you sure you want to submit this form?");
                if(!result)
                    return;


                _dataCollectionService.SubmitForm(
                    _userSession.ContributionContactId,
                    this.ProjectId,
                    this.FormId,
                    _userSession.ContributionContactId,
                    this.NewComment);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Same confirm-then-call flow as submit, using ApproveForm with the same argument order.
        /// </summary>
        private async Task OnPostApprove()
        {
            try
            {
                var result = await _notificationService.ShowConfirm("Approve Form", "Are you sure you want to approve this form?");
                if(!result)
                    return;

                _dataCollectionService.ApproveForm(
                    _userSession.ContributionContactId,
                    this.ProjectId,
                    this.FormId, 
                    _userSession.ContributionContactId,
                    this.NewComment);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Same confirm-then-call flow as submit, using RejectForm. The comment typed in the Status
        /// tab goes along as the rejection comment.
        /// </summary>
        private async Task OnPostReject()
        {
            try
            {
                var result = await _notificationService.ShowConfirm("Reject Form", "Are you sure you want to reject this form?");
                if(!result)
                    return;

                _dataCollectionService.RejectForm(
                    _userSession.ContributionContactId,
                    this.ProjectId,
                    this.FormId, 
                    _userSession.ContributionContactId,
                    this.NewComment);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// After confirmation, the role decides the call: a Contributor recalls a submitted form
        /// and an Approver recalls an approved one. Any other role makes no call, so nothing
        /// happens.
        /// </summary>
        private async Task OnPostRecall()
        {
            try
            {
                var result = await _notificationService.ShowConfirm("Recall Form", "Are you sure you want to recall this form?");    
                if(!result)
                    return;

                if (UserType == OwnerTypeEnum.Contributor)
                {
                    _dataCollectionService.RecallSubmittedForm(
                        _userSession.ContributionContactId,
                        this.ProjectId,
                        this.FormId);
                }
                else if (UserType == OwnerTypeEnum.Approver)
                {
                    _dataCollectionService.RecallApprovedForm(
                        _userSession.ContributionContactId,
                        this.ProjectId,
                        this.FormId);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Called from the lock warning's link. It passes only the project and form ids, with no
        /// contact id.
        /// </summary>
        private async Task ForceUnlockForm(MouseEventArgs obj)
        {
            try
            {
                var result = await _notificationService.ShowConfirm("Unlock Form", "Are you sure you want to unlock this form?");
                if(!result)
                    return;

                _dataCollectionService.UnlockForm(
                    ProjectId,
                    FormId);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Changes the ViewOptions instance in place. The menu labels read it again on the next
        /// render, which the EventCallback triggers after this handler.
        /// </summary>
        private void ToggleShowSystemRefresh()
        {
            try
            {
                ViewOptions.ShowSystemRefreshFrames = !ViewOptions.ShowSystemRefreshFrames;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Flips grouping in place. This item is only offered while system messages are shown, and
        /// its label switches between Group and Ungroup on the next render.
        /// </summary>
        private void ToggleGroupSystemRefresh()
        {
            try
            {
                ViewOptions.GroupSystemRefreshFrames = !ViewOptions.GroupSystemRefreshFrames;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }
    }
}
