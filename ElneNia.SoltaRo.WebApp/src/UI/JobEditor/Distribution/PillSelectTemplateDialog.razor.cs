/*
 * A Blazor dialog that lets the user pick a message template from a tree, shows the chosen
 * template's body in a read-only pill editor, and closes with that template as its result. The
 * render methods build an error wrapper around a MudDialog. The dialog body holds a context menu
 * and a splitter with the tree on the left and the preview on the right, and the footer holds OK
 * and Cancel. OnInitialized subscribes to the injected repository's OnListChanged event and loads
 * the list once, and Dispose unsubscribes. Each selection change goes through the
 * SelectedTreeNodes setter, which refreshes the preview in a background task. The node context
 * menu offers rename and delete, both confirmed through the notify service and written back to the
 * repository.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution
{
    public class PillSelectTemplateDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// Cascaded dialog instance; OnOK and OnCancel close the dialog through it, so this
        /// component only works when shown through a MudBlazor dialog service.
        /// </summary>
        [CascadingParameter] MudBlazor.IMudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// First selected node cast to a template; null when the selection is empty or its first
        /// entry is not a MessageTemplateItem.
        /// </summary>
        public MessageTemplateItem SelectedItem
        {
            get
            {
                return SelectedTreeNodes.FirstOrDefault() as MessageTemplateItem;
            }
        }

        /// <summary>
        /// Tree data, replaced as a whole on each repository list change; child nodes are read from
        /// each item's Folders property.
        /// </summary>
        public List<MessageTemplateItem> HierarchicalData { get; set; }


        private IEnumerable<object> _selectedTreeNodes;

        /// <summary>
        /// Two-way bound with the tree so expanded folders stay open across re-renders.
        /// </summary>
        public IEnumerable<object> ExpandedItems { get; set; } = new List<object>();

        public TelerikContextMenu<ContextMenuItem> TreeContextMenuRef { get; set; }
        public List<ContextMenuItem> TreeMenuItems { get; set; }
        public string SelectedTemplateHtml { get; set; }
        /// <summary>
        /// Set to a fresh Utility.CreateId value on every selection change, so the preview editor's
        /// DistributionViewKey parameter changes each time the selection does.
        /// </summary>
        public string DistributionKey { get; set; }

        /// <summary>
        /// Node whose menu was opened last; set by ShowTreeContextMenu and read by
        /// ContextMenuClickHandler when a menu entry is clicked.
        /// </summary>
        public MessageTemplateItem ContextClickedItem { get; set; }

        public IEnumerable<object> SelectedTreeNodes
        {
            get
            {
                return _selectedTreeNodes;
            }
            set
            {
                // The setter stores the value first, so SelectedItem and the tree see the new
                // selection at once. The preview refresh runs on a thread-pool task that is not
                // awaited, and the setter returns before the preview updates.
                _selectedTreeNodes = value;

                Task.Run(async () =>
                {
                    await TreeSelectionChanged(value);
                });
            }
        }

        /// <summary>
        /// Sequence numbers are literal and unique across all the fragments below so Blazor's diff
        /// can match frames between renders; any new frame needs its own unused number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorContent =>
            {
                errorContent.OpenComponent<MudBlazor.MudDialog>(2);
                errorContent.AddComponentParameter(3, "DefaultFocus", MudBlazor.DefaultFocus.FirstChild);
                errorContent.AddComponentParameter(4, "Class", "job-reports-report-selection");
                errorContent.AddAttribute(5, "DialogContent", (RenderFragment)BuildDialogContent);
                errorContent.AddAttribute(73, "DialogActions", (RenderFragment)BuildDialogActions);
                errorContent.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder content)
        {
            content.OpenComponent<TelerikContextMenu<ContextMenuItem>>(6);
            content.AddComponentParameter(7, "Data", TreeMenuItems);
            // Besides the explicit ShowAsync calls, the menu also attaches to elements matching
            // this CSS selector, the Telerik tree leaf items.
            content.AddComponentParameter(8, "Selector", ".k-treeview-leaf");
            content.AddComponentParameter(9, "Template", (RenderFragment<IEnumerable<ContextMenuItem>>)(menuItems => menu =>
            {
                menu.OpenElement(10, "div");
                menu.AddAttribute(11, "class", "jobs-reports-report-selection-contextmenu");
                foreach (var item in menuItems)
                {
                    menu.OpenElement(12, "div");
                    menu.AddAttribute(13, "class", "jobs-reports-report-selection-contextmenu-item");
                    // The foreach variable is a fresh variable on each iteration, so each entry's
                    // handler receives its own menu item.
                    menu.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContextMenuClickHandler(item)));
                    menu.AddContent(15, item.Text);
                    menu.CloseElement();
                }
                menu.CloseElement();
            }));
            // The reference is assigned only after the first render, so TreeContextMenuRef is null
            // until then; ShowTreeContextMenu and the rename and delete paths all call it.
            content.AddComponentReferenceCapture(16, value => TreeContextMenuRef = (TelerikContextMenu<ContextMenuItem>)value);
            content.CloseComponent();

            content.OpenElement(18, "span");
            // Key-up events from the tree and preview bubble up to this wrapper, which lets Enter
            // and Escape act as OK and Cancel.
            content.AddAttribute(19, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUpHandler));
            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", "job-reports-report-selection-content");
            content.OpenComponent<TelerikSplitter>(22);
            content.AddComponentParameter(23, "Width", "100%");
            content.AddComponentParameter(24, "Height", "100%");
            content.AddComponentParameter(25, "Orientation", SplitterOrientation.Horizontal);
            content.AddAttribute(26, "SplitterPanes", (RenderFragment)BuildSplitterPanes);
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
        }

        private void BuildSplitterPanes(RenderTreeBuilder panes)
        {
            panes.OpenComponent<SplitterPane>(27);
            // Left tree pane starts at 200px and can be dragged between 50px and 350px; the
            // preview pane takes the rest.
            panes.AddComponentParameter(28, "Size", "200px");
            panes.AddComponentParameter(29, "Min", "50px");
            panes.AddComponentParameter(30, "Max", "350px");
            panes.AddComponentParameter(31, "Collapsible", false);
            panes.AddComponentParameter(32, "Class", "report-navigation-splitter-pane");
            panes.AddAttribute(33, "ChildContent", (RenderFragment)BuildTemplateTree);
            panes.CloseComponent();

            panes.OpenComponent<SplitterPane>(64);
            panes.AddComponentParameter(65, "Collapsible", false);
            panes.AddAttribute(66, "ChildContent", (RenderFragment)(preview =>
            {
                // Preview of the selected template body, passed as InitialValue with preview mode
                // on.
                preview.OpenComponent<PillEditor>(67);
                preview.AddComponentParameter(68, "SlimMode", false);
                preview.AddComponentParameter(69, "DistributionViewKey", DistributionKey);
                preview.AddComponentParameter(70, "PillMode", true);
                preview.AddComponentParameter(71, "InitialValue", SelectedTemplateHtml);
                preview.AddComponentParameter(72, "PreviewMode", true);
                preview.CloseComponent();
            }));
            panes.CloseComponent();
        }

        private void BuildTemplateTree(RenderTreeBuilder tree)
        {
            tree.OpenComponent<TelerikTreeView>(34);
            tree.AddComponentParameter(35, "Class", "report-navigation-tree");
            tree.AddComponentParameter(36, "Data", HierarchicalData);
            tree.AddComponentParameter(37, "SelectionMode", TreeViewSelectionMode.Single);
            tree.AddComponentParameter(38, "ExpandedItems", ExpandedItems);
            tree.AddComponentParameter(39, "ExpandedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, value => ExpandedItems = value));
            tree.AddComponentParameter(40, "SelectedItems", SelectedTreeNodes);
            // Selection from the tree goes through the property setter, which starts the preview
            // refresh.
            tree.AddComponentParameter(41, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, value => SelectedTreeNodes = value));
            tree.AddAttribute(42, "TreeViewBindings", (RenderFragment)(bindings =>
            {
                bindings.OpenComponent<TreeViewBinding>(43);
                bindings.AddComponentParameter(44, "TextField", "Name");
                bindings.AddComponentParameter(45, "ItemsField", "Folders");
                bindings.AddAttribute(46, "ItemTemplate", (RenderFragment<object>)(context => node =>
                {
                    // Tree nodes are expected to be MessageTemplateItem; itm is captured per node
                    // for both menu handlers.
                    var itm = context as MessageTemplateItem;
                    node.OpenElement(47, "div");
                    node.AddAttribute(48, "style", "padding:5px;");
                    // Suppresses the browser's own context menu so only the Telerik menu appears
                    // on right-click.
                    node.AddEventPreventDefaultAttribute(49, "oncontextmenu", true);
                    node.AddAttribute(50, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowTreeContextMenu(e, itm)));
                    node.OpenElement(51, "strong");
                    node.AddContent(52, itm.Name);
                    node.CloseElement();
                    node.CloseElement();

                    node.OpenElement(53, "div");
                    node.OpenElement(54, "div");
                    node.AddAttribute(55, "class", "tree-report-link");
                    node.OpenComponent<TelerikButton>(56);
                    // The ellipsis button opens the same context menu at the click position, for
                    // users who do not right-click.
                    node.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowTreeContextMenu(e, itm)));
                    node.AddComponentParameter(58, "Title", "More Options...");
                    node.AddComponentParameter(59, "FillMode", "flat");
                    node.AddComponentParameter(60, "Size", "sm");
                    node.AddAttribute(61, "ChildContent", (RenderFragment)(icon =>
                    {
                        icon.AddMarkupContent(62, "<i class=\"fa far fa-ellipsis\"></i>");
                    }));
                    node.CloseComponent();
                    node.CloseElement();
                    node.CloseElement();
                }));
                bindings.CloseComponent();
            }));
            tree.CloseComponent();
        }

        private void BuildDialogActions(RenderTreeBuilder actions)
        {
            actions.OpenComponent<TelerikButton>(74);
            // Re-evaluated on each render, so OK stays disabled until a template is selected.
            actions.AddComponentParameter(75, "Enabled", SelectedItem != null);
            actions.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOK));
            actions.AddComponentParameter(77, "ButtonType", ButtonType.Button);
            actions.AddAttribute(78, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(79, "OK");
            }));
            actions.CloseComponent();

            actions.OpenComponent<TelerikButton>(81);
            actions.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            actions.AddAttribute(83, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(84, "Cancel");
            }));
            actions.CloseComponent();
        }

        protected override void OnInitialized()
        {
            try
            {
                // The Ids "rename" and "delete" are the keys ContextMenuClickHandler switches on;
                // the Text values are what the menu shows.
                TreeMenuItems = new List<ContextMenuItem>
              {
                  new ContextMenuItem("rename", "Rename...", ""),
                  new ContextMenuItem("delete", "Delete...", ""),
              };

                // Subscribe first, then call the handler once directly to load the initial list
                // and selection; Dispose removes this subscription.
                _messageTemplateRepositoryService.OnListChanged += MessageTemplateRepositoryServiceOnOnListChanged;
                MessageTemplateRepositoryServiceOnOnListChanged();

            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Reloads the whole template list from the repository. An existing selection is kept as
        /// is. Only when nothing has been selected yet does it pick the first root template, or an
        /// empty list when the repository returns none. Example: three templates and a null
        /// selection give a one-item selection holding the first.
        /// </summary>
        private void MessageTemplateRepositoryServiceOnOnListChanged()
        {
            HierarchicalData = _messageTemplateRepositoryService.GetTemplates().ToList();

            if(SelectedTreeNodes == null)
            {
                var selecteditems = HierarchicalData.Any() ? new List<MessageTemplateItem> { HierarchicalData.FirstOrDefault() } : new List<MessageTemplateItem>();
                // Assigning through the setter also starts the preview refresh for the initial
                // selection.
                SelectedTreeNodes = selecteditems;
            }
             
            StateHasChanged();
        }

        /// <summary>
        /// Result payload handed back through DialogResult.Ok when OK is pressed.
        /// </summary>
        public class CompleteEventArgs
        {
            public bool Success { get; set; }
            public MessageTemplateItem Template { get; set; }
        }

        private void OnCancel()
        {
            MudDialog.Cancel();
        }

        public void Dispose()
        {
            _messageTemplateRepositoryService.OnListChanged -= MessageTemplateRepositoryServiceOnOnListChanged;
        }

        private void OnOK()
        {
            // Closes with an Ok result whose Template is the current selection; Enter in
            // KeyUpHandler calls this only when a selection exists.
            MudDialog.Close(MudBlazor.DialogResult.Ok(new CompleteEventArgs()
            {
                Success = true,
                Template = SelectedItem,
            }));
        }

        [Inject] private IMessageTemplateRepositoryService _messageTemplateRepositoryService { get; set; } = null!;
        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;

        /// <summary>
        /// Runs off the render thread from the SelectedTreeNodes setter, so the re-render is
        /// marshalled back through InvokeAsync.
        /// </summary>
        private async Task TreeSelectionChanged(IEnumerable<object> items)
        {
            try
            {
                this.DistributionKey = Utility.CreateId();
                // A null or empty selection, or a non-template first node, clears the preview HTML
                // to null.
                this.SelectedTemplateHtml = (items?.FirstOrDefault() as MessageTemplateItem)?.Body;
                await InvokeAsync(StateHasChanged);

            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        private void KeyUpHandler(KeyboardEventArgs arg)
        {
            // Enter and Escape are checked separately; one key event can only match one of them.
            if (arg.Key == "Enter" && SelectedItem != null)
            {
                OnOK();
            }

            if (arg.Key == "Escape")
            {
                OnCancel();
            }
        }

        /// <summary>
        /// Hides the menu before the modal confirmation. After deletion the tree data changes only
        /// when the repository raises OnListChanged, because HierarchicalData is never edited here.
        /// </summary>
        private async Task DeleteItem(MessageTemplateItem item)
        {
            await TreeContextMenuRef.HideAsync();
            var confirmed = await _notificationService.ShowConfirm("Delete Template", $"Delete the template '{item.Name}'?");
            if (!confirmed) return;

            _messageTemplateRepositoryService.DeleteTemplate(item.Id);
        }

        private async Task RenameItem(MessageTemplateItem item)
        {
            await TreeContextMenuRef.HideAsync();
            var newFileName = await _notificationService.ShowPrompt("Rename Template", "New template name:", item.Name ?? "");

            // A null or empty prompt result counts as cancel and leaves the template unchanged.
            if (string.IsNullOrEmpty(newFileName))
                return;

            // The template being renamed is excluded, so keeping its current name passes. The
            // comparison is ordinal and case-sensitive, so "Invoice" and "invoice" may both exist.
            var nameExists = _messageTemplateRepositoryService.GetTemplates().Any(x => x.Id != item.Id && x.Name == newFileName);
            if (nameExists)
            {
                // Propagates to ContextMenuClickHandler's catch, which shows it as an error; the
                // item has not been changed yet at this point.
                throw new Exception($"A template with the name  '{newFileName}' already exists.");
            }

            // Mutates the existing item object in place before saving it, so the tree node shows
            // the new name even before the list reloads.
            item.Name = newFileName;
            _messageTemplateRepositoryService.SetTemplate(item);
        }
         
        /// <summary>
        /// Records which node was clicked, then opens the menu at the mouse's client coordinates; a
        /// null node opens nothing.
        /// </summary>
        public async Task ShowTreeContextMenu(MouseEventArgs e, MessageTemplateItem clickedItem)
        {
            try
            {
                ContextClickedItem=clickedItem;
                if (ContextClickedItem == null)
                    return;

                await TreeContextMenuRef.ShowAsync(e.ClientX, e.ClientY);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Dispatches on the menu item's Id to the stored ContextClickedItem; unknown Ids do
        /// nothing but re-render. Exceptions from rename or delete, including the duplicate-name
        /// error, are shown through the notify service.
        /// </summary>
        private async Task ContextMenuClickHandler(ContextMenuItem itm)
        {
            await TreeContextMenuRef.HideAsync();
            try
            {
                if (itm.Id == "rename")
                {
                    await RenameItem(ContextClickedItem);
                    // Cleared after a rename so a later menu click cannot act on a stale node; the
                    // delete path leaves it set.
                    ContextClickedItem = null;
                }
                else if (itm.Id == "delete")
                {
                    await DeleteItem(ContextClickedItem);
                }
                StateHasChanged();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }


    }
}
