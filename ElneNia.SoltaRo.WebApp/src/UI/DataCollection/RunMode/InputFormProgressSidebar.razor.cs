/*
 * A Blazor sidebar for a data-collection input form, built directly as a render tree rather than
 * from markup. BuildRenderTree wraps everything in an Error component and uses ShowDetails to
 * choose between an expanded details panel and a collapsed strip; TogglePreview flips that flag.
 * The expanded panel has a settings dropdown and a bottom tab strip. The dropdown flips
 * system-message flags on the shared ViewOptions object. The Status tab lists every history frame,
 * and the Validation tab groups erroneous cells by sheet. Contacts are loaded into an id-keyed
 * dictionary at initialisation and handed to each frame view, and hovering a listed cell sets or
 * clears its HighlightCell flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PropertyListUI = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode
{
    /// <summary>
    /// Each builder call site uses a fixed sequence number that Blazor's diffing uses to match
    /// output between renders. When adding content, give each new call site its own constant number
    /// rather than computing one.
    /// </summary>
    public class InputFormProgressSidebar : ComponentBase
    {
        /*
         |---------------------------------------------------------------------------------------------------------------
         | Properties
         |---------------------------------------------------------------------------------------------------------------
         */

        #region Properties

        private Dictionary<string, ContactModel> _contacts;

        #endregion

        /*
         |---------------------------------------------------------------------------------------------------------------
         | Services
         |---------------------------------------------------------------------------------------------------------------
         */

        #region Services

        [Inject]
        private IContactService _contactService { get; set; }

        [Inject]
        private IUserSession _userSession { get; set; }

        [Inject]
        private IDataCollectionService _dataCollectionService { get; set; }

        /// <summary>
        /// Used only to report exceptions thrown while flipping the ViewOptions flags, so the
        /// failure is shown to the user instead of propagating out of the click handler.
        /// </summary>
        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        #endregion

        /*
         |---------------------------------------------------------------------------------------------------------------
         | Parameters
         |---------------------------------------------------------------------------------------------------------------
         */

        #region Parameters

        [Parameter]
        public string ProjectId { get; set; }

        [Parameter]
        public string FormId { get; set; }

        [Parameter]
        public OwnerTypeEnum UserType { get; set; }

        /// <summary>
        /// Read by the settings menu and passed to every frame entry, and mutated in place by the
        /// two toggle handlers. It must be non-null whenever the expanded panel renders.
        /// </summary>
        [Parameter]
        public ContributionViewOptions ViewOptions { get; set; }

        /// <summary>
        /// Read on every render: the Validation badge, the warning header and the per-sheet error
        /// list all scan its sheets and cells afresh.
        /// </summary>
        [Parameter]
        public XlBook Book { get; set; }

        [Parameter]
        public InputForm InputForm { get; set; }

        /// <summary>
        /// Iterated directly by the Status tab, so a null list throws when that tab's content
        /// renders.
        /// </summary>
        [Parameter]
        public List<DataFrame> AllHistoryFrames { get; set; }

        [Parameter]
        public List<DataFrame> SelectedHistoryFrames { get; set; }

        /// <summary>
        /// A plain Action rather than an EventCallback, so invoking it does not by itself make the
        /// receiving component re-render.
        /// </summary>
        [Parameter]
        public Action<DataFrame> OnSelectFrame { get; set; }

        #endregion

        /*
         |---------------------------------------------------------------------------------------------------------------
         | Rendering
         |---------------------------------------------------------------------------------------------------------------
         */

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The entire sidebar, expanded or collapsed, renders as the Error component's child
            // content.
            builder.OpenComponent<Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                // ShowDetails starts as true, so the expanded panel is what appears first.
                if (ShowDetails)
                {
                    RenderDetails(content);
                }
                else
                {
                    RenderCollapsed(content);
                }
            }));
            builder.CloseComponent();
        }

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
            // Clicking the title and clicking the button next to it both call TogglePreview, which
            // switches the sidebar to its collapsed form.
            builder.AddAttribute(10, "onclick", new Action(TogglePreview));
            builder.AddContent(11, "Details");
            builder.CloseElement();
            // Whitespace text nodes that reproduce the spacing of a template layout; they carry no
            // content.
            builder.AddMarkupContent(12, "\r\n\r\n                    ");
            builder.OpenComponent<TelerikButton>(13);
            builder.AddComponentParameter(14, "Class", "component-help-button");
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(17, "<i title=\"Show/Hide Preview\" class=\"fa fas fa-angles-right\"></i>")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n\r\n                ");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sidebar-header");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sidebar-button-header");
            builder.OpenComponent<TelerikDropDownButton>(23);
            builder.AddComponentParameter(24, "FillMode", "flat");
            builder.AddAttribute(25, "DropDownButtonContent", (RenderFragment)(icon =>
                icon.AddMarkupContent(26, "<i class=\"fa far fa-cog\"></i>")));
            // The item list comes from RenderSettingsItems, whose own calls use sequence numbers
            // 28 through 40.
            builder.AddAttribute(27, "DropDownButtonItems", (RenderFragment)RenderSettingsItems);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            // The sequence jumps from 27 to 41 because 28–40 are taken inside RenderSettingsItems.
            builder.AddMarkupContent(41, "\r\n\r\n                ");

            builder.OpenComponent<TelerikTabStrip>(42);
            builder.AddComponentParameter(43, "TabPosition", TabPosition.Bottom);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)RenderTabs);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderSettingsItems(RenderTreeBuilder builder)
        {
            // While system refresh frames are shown, the menu offers Hide plus Group/Ungroup;
            // otherwise it offers only Show. For example, with ShowSystemRefreshFrames false, the
            // single item is "Show System Messages".
            if (ViewOptions.ShowSystemRefreshFrames)
            {
                builder.OpenComponent<DropDownButtonItem>(28);
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowSystemRefresh));
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(item => item.AddContent(31, "Hide System Messages")));
                builder.CloseComponent();
                builder.AddMarkupContent(32, "\r\n                                    ");
                builder.OpenComponent<DropDownButtonItem>(33);
                builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGroupSystemRefresh));
                // The label names the action that a click performs: with GroupSystemRefreshFrames
                // true it reads "Ungroup System Messages".
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
                    item.AddContent(36, ViewOptions.GroupSystemRefreshFrames ? "Ungroup System Messages" : "Group System Messages")));
                builder.CloseComponent();
                // Returning here keeps the "Show" item out of the expanded-state menu.
                return;
            }

            builder.OpenComponent<DropDownButtonItem>(37);
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowSystemRefresh));
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(item => item.AddContent(40, "Show System Messages")));
            builder.CloseComponent();
        }

        private void RenderTabs(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TabStripTab>(45);
            builder.AddComponentParameter(46, "Title", "Status");
            builder.AddAttribute(47, "Content", (RenderFragment)RenderStatusTab);
            builder.CloseComponent();
            // The jump from 47 to 57 leaves room for 48–56, which RenderStatusTab uses.
            builder.AddMarkupContent(57, "\r\n\r\n                    ");
            builder.OpenComponent<TabStripTab>(58);
            // A header template is used instead of a plain Title so that the count badge can sit
            // beside the tab text.
            builder.AddAttribute(59, "HeaderTemplate", (RenderFragment)RenderValidationHeader);
            builder.AddAttribute(64, "Content", (RenderFragment)RenderValidationTab);
            builder.CloseComponent();
        }

        private void RenderStatusTab(RenderTreeBuilder builder)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "tabstrip-workflow");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "datacollection-frame-entries-container");
            // _contacts is filled in OnInitialized, which runs before the first render, so each
            // FrameViewModel receives the loaded dictionary. Sequence 52 repeats on every
            // iteration, which Blazor permits inside a loop.
            foreach (var frame in AllHistoryFrames)
            {
                builder.OpenComponent<WorkflowFrameEntryView>(52);
                builder.AddComponentParameter(53, "FrameView", new FrameViewModel(frame, _contacts));
                builder.AddComponentParameter(54, "SelectionMode", true);
                builder.AddComponentParameter(55, "ViewOptions", ViewOptions);
                // Foreach variables are scoped per iteration, so each entry's callback passes its
                // own frame to OnSelectFrame.
                builder.AddComponentParameter(56, "OnSelectFrame", new Action(() => OnSelectFrame.Invoke(frame)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderValidationHeader(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(60, "\r\n                            Validation ");
            builder.OpenElement(61, "span");
            // ValidationErrors builds a new list on each access, so this line scans the book
            // twice. With zero errors, the class becomes "app-badge  hidden" and the badge still
            // renders but carries the hidden class.
            builder.AddAttribute(62, "class", "app-badge " + (ValidationErrors.Count > 0 ? " " : " hidden"));
            builder.AddContent(63, ValidationErrors.Count);
            builder.CloseElement();
        }

        private void RenderValidationTab(RenderTreeBuilder builder)
        {
            builder.OpenElement(65, "div");
            // The same zero-count rule hides the explanatory header when no cell has errors.
            builder.AddAttribute(66, "class", "warnings-header " + (ValidationErrors.Count > 0 ? " " : " hidden"));
            builder.AddContent(67, "The following issues need to be corrected before submitting.");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n                            ");
            builder.OpenComponent<PropertyListUI.PropertyList>(69);
            builder.AddComponentParameter(70, "AdditionalClass", "warnings-container");
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(list =>
            {
                // Only sheets flagged with HasValidationErrors get a category, titled "Page: "
                // followed by the sheet name.
                foreach (var xlSheet in Book.Sheets.Where(x => x.HasValidationErrors).ToList())
                {
                    list.OpenComponent<PropertyListUI.Category>(72);
                    list.AddComponentParameter(73, "Title", "Page: " + xlSheet.Name);
                    list.AddAttribute(74, "ChildContent", (RenderFragment)(rows => RenderSheetErrors(rows, xlSheet)));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderSheetErrors(RenderTreeBuilder builder, XlSheet xlSheet)
        {
            // Each erroneous cell yields one header row showing its DisplayValue, followed by one
            // row per validation error. A cell with two errors therefore produces three rows.
            foreach (var xlCell in xlSheet.GetAllCells().Where(x => x.HasValidationErrors).ToList())
            {
                builder.OpenComponent<PropertyListUI.Row>(75);
                builder.AddComponentParameter(76, "AdditionalClass", "warnings-cell-header");
                builder.AddAttribute(77, "ChildContent", (RenderFragment)(row => RenderCellSpan(row, 78, xlCell, xlCell.DisplayValue)));
                builder.CloseComponent();

                foreach (var validationError in xlCell.ValidationErrors)
                {
                    builder.OpenComponent<PropertyListUI.Row>(82);
                    builder.AddComponentParameter(83, "AdditionalClass", "warnings-cell-error");
                    builder.AddAttribute(84, "ChildContent", (RenderFragment)(row => RenderCellSpan(row, 85, xlCell, validationError)));
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Uses four consecutive sequence numbers starting at the given value. Callers pass 78 and
        /// 85, which occupy 78–81 and 85–88 and leave 82 and 89 free for the surrounding code.
        /// </summary>
        private void RenderCellSpan(RenderTreeBuilder builder, int sequence, XlCell xlCell, object text)
        {
            builder.OpenElement(sequence, "span");
            // Each lambda captures its own cell, so hovering over a row changes only that cell's
            // HighlightCell flag. Because the callback's receiver is this component, the component
            // re-renders after the handler completes.
            builder.AddAttribute(sequence + 1, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellMouseEnter(xlCell)));
            builder.AddAttribute(sequence + 2, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellMouseLeave(xlCell)));
            builder.AddContent(sequence + 3, text);
            builder.CloseElement();
        }

        private void RenderCollapsed(RenderTreeBuilder builder)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "datacollection-sidebar-container-collapsed component-container");
            builder.AddAttribute(91, "onclick", new Action(TogglePreview));
            // The whole collapsed container is clickable and calls TogglePreview to expand the
            // sidebar again; its inner content is static markup.
            builder.AddMarkupContent(92, "<div class=\"component-inner\"><div class=\"component-header\"><i class=\"preview-button fa fas fa-angles-left\" title=\"Show/Hide Details\"></i>\r\n                    <div class=\"preview-label\">Details</div></div></div>");
            builder.CloseElement();
        }

        #endregion

        /*
         |---------------------------------------------------------------------------------------------------------------
         | Private Stuff
         |---------------------------------------------------------------------------------------------------------------
         */

        #region Private Stuff

        public bool ShowDetails { get; set; } = true;

        /// <summary>
        /// Contacts are fetched once per component instance. ToDictionary throws if two contacts
        /// share an Id.
        /// </summary>
        protected override void OnInitialized()
        {
            _contacts = _contactService.GetContacts().ToDictionary(x => x.Id, x => x);
            base.OnInitialized();
        }

        /// <summary>
        /// Flattens every sheet's cells and keeps those marked IsModified, building a new list on
        /// each access.
        /// </summary>
        public List<XlCell> ModifiedCells => Book.Sheets.SelectMany(x => x.GetAllCells().Where(y => y.IsModified)).ToList();

        /// <summary>
        /// Builds a new list on each access by scanning all cells of all sheets; callers that read
        /// Count repeatedly repeat the scan.
        /// </summary>
        public List<XlCell> ValidationErrors => Book.Sheets.SelectMany(x => x.GetAllCells().Where(y => y.HasValidationErrors)).ToList();

        private void TogglePreview()
        {
            ShowDetails = !ShowDetails;
            // Requests a re-render so the layout switches between the expanded and collapsed
            // forms.
            StateHasChanged();

        }

        /// <summary>
        /// Returns a completed Task so the handler fits the async EventCallback overload used in
        /// RenderCellSpan.
        /// </summary>
        private Task OnCellMouseEnter(XlCell xlCell)
        {
            xlCell.HighlightCell = true;
            return Task.CompletedTask;
        }

        private Task OnCellMouseLeave(XlCell xlCell)
        {
            xlCell.HighlightCell = false;
            return Task.CompletedTask;
        }

        private void ToggleShowSystemRefresh()
        {

            // Flips the flag on the shared ViewOptions instance, so any holder of the same object
            // sees the change. The settings menu labels follow it on the next render.
            try
            {
                ViewOptions.ShowSystemRefreshFrames = !ViewOptions.ShowSystemRefreshFrames;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }

        }

        private void ToggleGroupSystemRefresh()
        {

            try
            {
                // Switches between grouped and ungrouped system messages on the shared
                // ViewOptions. Any exception is reported through the notification service, as in
                // the show/hide toggle.
                ViewOptions.GroupSystemRefreshFrames = !ViewOptions.GroupSystemRefreshFrames;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }

        }

        #endregion

    }
}
