/*
 * Shows a dialog that lists only the scheduled items out of the job navigation hierarchy, in a
 * tree that cannot be selected from. Each time parameters are set, LoadTree builds
 * SelectionViewModel nodes for the whole hierarchy through BuildTreeRecurse. It then keeps only
 * the nodes whose Id appears in ScheduledItems. BuildRenderTree passes that list to a
 * SearchableTree inside a MudDialog, and the Close button closes the dialog through OnOK with an
 * Ok result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Scheduling
{
    /// <summary>The scheduled items dialog code behind.</summary>
    public class ScheduledItemsDialog : ComponentBase
    {
        #region Properties

        /// <summary>The dialog instance.</summary>
        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; }

        /// <summary>The job database service.</summary>
        [Inject]
        private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }

        /// <summary>The dialog title.</summary>
        [Parameter]
        public string Title { get; set; }

        /// <summary>
        /// Ids of the items to show; they are compared with each navigation node's Id.
        /// </summary>
        [Parameter]
        public List<string> ScheduledItems { get; set; }

        /// <summary>
        /// After LoadTree this holds only the matching nodes, not the full hierarchy.
        /// </summary>
        public List<SelectionViewModel> TreeHierarchy { get; set; }

        #endregion Properties

        #region Methods

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diff can match frames between
            // renders.
            builder.OpenComponent<Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
            {
                errorBuilder.OpenComponent<MudBlazor.MudDialog>(2);
                errorBuilder.AddComponentParameter(3, "Class", "log-report-dialog");
                errorBuilder.AddAttribute(4, "DialogContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenElement(5, "div");
                    contentBuilder.AddAttribute(6, "style", "height:500px;");
                    contentBuilder.AddAttribute(7, "class", "schedule-selection-tree");
                    contentBuilder.OpenComponent<SearchableTree>(8);
                    contentBuilder.AddComponentParameter(9, "Class", "log-report-schedule-dialog");
                    contentBuilder.AddComponentParameter(10, "Items", TreeHierarchy);
                    // None makes the tree display-only, even though every node is built with
                    // IsSelected set.
                    contentBuilder.AddComponentParameter(11, "SelectionMode", TreeSelectionModeEnum.None);
                    contentBuilder.CloseComponent();
                    contentBuilder.CloseElement();
                }));
                errorBuilder.AddAttribute(12, "DialogActions", (RenderFragment)(actionsBuilder =>
                {
                    actionsBuilder.OpenComponent<TelerikButton>(13);
                    // The Close button goes to OnOK, so closing here gives an Ok result rather
                    // than a cancel.
                    actionsBuilder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOK));
                    actionsBuilder.AddComponentParameter(15, "ButtonType", Telerik.Blazor.ButtonType.Submit);
                    actionsBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(17, "Close");
                    }));
                    actionsBuilder.CloseComponent();
                }));
                errorBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The tree is rebuilt on every parameter set, so a new ScheduledItems list takes effect on
        /// the next render.
        /// </summary>
        protected override Task OnParametersSetAsync()
        {
            LoadTree();
            return base.OnParametersSetAsync();
        }

        /// <summary>Cancels this dialog.</summary>
        private void OnCancel()
        {
            MudDialog.Cancel();
        }

        private void OnOK()
        {
            // The caller gets Ok carrying CompleteEventArgs with Success true.
            MudDialog.Close(DialogResult.Ok(new CompleteEventArgs { Success = true }));
        }

        private void LoadTree()
        {
            TreeHierarchy = BuildTreeRecurse(JobDatabaseServiceRw.GetNavigationHierarchy());

            // Example: a folder "a" holds job "j1" and ScheduledItems is ["j1"]. The result is
            // just the "j1" node and the folder drops out, though the kept node still has its own
            // Children and parent link.
            TreeHierarchy = TreeHierarchy.Flatten(x => x.Children).Where(x => ScheduledItems.Contains(x.Id)).ToList();

            // Queues a re-render on the component's dispatcher without awaiting it.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Depth-first recursion that builds one node per item and passes the new node down as the
        /// parent of its children. Folders get a folder icon and every other type gets the memo
        /// icon.
        /// </summary>
        private List<SelectionViewModel> BuildTreeRecurse(List<NavigationModelRw> items, SelectionViewModel parent = null)
        {
            var children = new List<SelectionViewModel>();
            foreach (var item in items)
            {
                var icon = item.Type == DatabaseModelTypeEnumRw.Folder ? "fa far fa-folder" : "fa far fa-memo";
                var treeItem = new SelectionViewModel(item.Id, item.Name, parent, true, false, item, icon);

                treeItem.IsSelected = true;

                treeItem.Children = BuildTreeRecurse(item.Children, treeItem);
                children.Add(treeItem);
            }
            return children;
        }

        #endregion Methods

        #region Classes

        /// <summary>
        /// Result payload sent when the dialog closes through OnOK.
        /// </summary>
        public class CompleteEventArgs
        {
            public bool Success { get; set; }
        }

        #endregion Classes
    }
}
