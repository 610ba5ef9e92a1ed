/*
 * Lists the workspace settings held by the workspace repository, shown to the user as
 * environments, and lets the user create, rename and delete them. The list is read from the
 * repository into WorkspaceData on initialization and again after every add, rename or delete
 * attempt, so the grid shows what the repository holds rather than local edits. Each action first
 * asks the user through the notification service. It stops when the prompt returns no text or the
 * confirmation is declined, and it reports any exception through the same service. The button
 * callbacks are created with this component as receiver, so the component re-renders after each
 * handler finishes and the tree list picks up the reloaded data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Native;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars
{
    public class WorkspacesSidebarAdvancedView : ComponentBase
    {
        /// <summary>
        /// Renders one Category whose title area holds the create button and whose single row holds
        /// a tree list with a name column and a column of rename and delete buttons. Sequence
        /// numbers are literal constants per call site, as the renderer's diffing expects.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PropertyListControls.PropertyList>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<PropertyListControls.Category>(2);
                listBuilder.AddComponentParameter(3, "Title", "Environments");
                listBuilder.AddAttribute(4, "TitleContent", (RenderFragment)(titleBuilder =>
                {
                    titleBuilder.OpenComponent<TelerikButton>(5);
                    titleBuilder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddWorkspace));
                    titleBuilder.AddComponentParameter(7, "Title", "Create a new Environment");
                    titleBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddMarkupContent(9, "<i class=\"fa far fa-server\"></i>");
                    }));
                    titleBuilder.CloseComponent();
                }));
                listBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<PropertyListControls.Row>(11);
                    categoryBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTreeList<WorkspaceSettings>>(13);
                        rowBuilder.AddComponentParameter(14, "Resizable", false);
                        rowBuilder.AddComponentParameter(15, "IdField", "Id");
                        rowBuilder.AddComponentParameter(16, "Class", "property-grid-with-header button-margin-fix workspaces-grid");
                        // WorkspaceData is replaced after each change rather than edited in place,
                        // so the next render hands the grid the new list.
                        rowBuilder.AddComponentParameter(17, "Data", WorkspaceData);
                        rowBuilder.AddAttribute(18, "TreeListToolBar", (RenderFragment)(toolBarBuilder => { }));
                        rowBuilder.AddAttribute(19, "TreeListColumns", (RenderFragment)(columnsBuilder =>
                        {
                            columnsBuilder.OpenComponent<TreeListColumn>(20);
                            columnsBuilder.AddComponentParameter(21, "Editable", false);
                            columnsBuilder.AddComponentParameter(22, "Title", "Name");
                            columnsBuilder.AddComponentParameter(23, "Field", "Name");
                            columnsBuilder.AddComponentParameter(24, "FieldType", typeof(string));
                            columnsBuilder.AddComponentParameter(25, "Width", "200px");
                            columnsBuilder.AddComponentParameter(26, "TextAlign", ColumnTextAlign.Left);
                            columnsBuilder.AddComponentParameter(27, "Resizable", true);
                            columnsBuilder.AddAttribute(28, "Template", (RenderFragment<object>)(context => cellBuilder =>
                            {
                                cellBuilder.OpenElement(29, "div");
                                cellBuilder.AddAttribute(30, "class", "option");
                                // The context is cast to WorkspaceSettings; a failed cast renders
                                // an empty cell.
                                cellBuilder.AddContent(31, (context as WorkspaceSettings)?.Name);
                                cellBuilder.CloseElement();
                            }));
                            columnsBuilder.CloseComponent();

                            columnsBuilder.OpenComponent<TreeListColumn>(33);
                            columnsBuilder.AddComponentParameter(34, "Editable", false);
                            columnsBuilder.AddComponentParameter(35, "Resizable", false);
                            columnsBuilder.AddComponentParameter(36, "Width", "120px;");
                            columnsBuilder.AddAttribute(37, "Template", (RenderFragment<object>)(context => cellBuilder =>
                            {
                                // Captured by both button callbacks, so each row's buttons act on
                                // that row's own settings object.
                                var workspaceSettings = context as WorkspaceSettings;
                                cellBuilder.OpenComponent<TelerikButton>(38);
                                cellBuilder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRenameWorkspace(workspaceSettings)));
                                cellBuilder.AddComponentParameter(40, "Icon", "fa far fa-pencil");
                                cellBuilder.AddComponentParameter(41, "Title", "Rename Environment");
                                cellBuilder.CloseComponent();
                                cellBuilder.OpenComponent<TelerikButton>(43);
                                cellBuilder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteWorkspace(workspaceSettings)));
                                cellBuilder.AddComponentParameter(45, "Icon", "fa far fa-trash-alt");
                                cellBuilder.AddComponentParameter(46, "Title", "Delete Environment");
                                cellBuilder.CloseComponent();
                            }));
                            columnsBuilder.CloseComponent();
                        }));
                        rowBuilder.CloseComponent();
                    }));
                    categoryBuilder.CloseComponent();
                }));
                listBuilder.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// The <see cref="NativeAuthenticationSettings"/> to view.
        /// </summary>
        [Parameter]
        public NativeAuthenticationSettings Settings { get; set; }

        /// <summary>
        /// List of <see cref="WorkspaceSettings"/> POCO
        /// </summary>
        public IEnumerable<WorkspaceSettings> WorkspaceData { get; set; }

        /// <summary>
        /// The notification service used to send alerts to the user.
        /// </summary>
        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// The repository service used to read and store workspaces.
        /// </summary>
        [Inject]
        private IWorkspaceRepositoryService _workspaceRepositoryService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            LoadWorkspaceViewModels();
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Loads all workspace ViewModels.
        /// </summary>
        private void LoadWorkspaceViewModels()
        {
            // ToList materializes the sorted result, so each render enumerates a fixed list
            // instead of querying the repository again; names are ordered with the default string
            // comparer.
            WorkspaceData = _workspaceRepositoryService.GetAllWorkspaceSettings().OrderBy(x => x.Name).ToList();
        }

        private async Task OnAddWorkspace()
        {
            try
            {
                // A null or empty reply, as from a cancelled prompt, ends the method before
                // anything is stored or reloaded.
                var name = await _notificationService.ShowPrompt("New Workspace", "Enter an environment name");
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                try
                {
                    // Every created environment gets a fresh id from Utility.CreateId, and the
                    // entered name is stored as typed.
                    var settings = new WorkspaceSettings() { Id = Utility.CreateId(), Name = name };
                    _workspaceRepositoryService.SetWorkspaceSettings(settings);
                }
                finally
                {
                    // The finally reloads even when the save throws, and it runs before the outer
                    // catch shows the error, so the grid matches the repository whatever the
                    // outcome.
                    LoadWorkspaceViewModels();
                }
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }

        private async Task OnRenameWorkspace(WorkspaceSettings workspaceSettings)
        {
            try
            {
                // The current name is offered as the prompt's starting text; an empty reply
                // cancels before the object is changed.
                var name = await _notificationService.ShowPrompt("Rename Environment", "Enter an environment name", workspaceSettings.Name);
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                // The name is set on the row's own object, so the same instance, with its id
                // unchanged, is written back to the repository.
                workspaceSettings.Name = name;
                try
                {
                    _workspaceRepositoryService.SetWorkspaceSettings(workspaceSettings);
                }
                finally
                {
                    // As when adding, the reload runs whether or not the save succeeded.
                    LoadWorkspaceViewModels();
                }
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }

        private async Task OnDeleteWorkspace(WorkspaceSettings workspaceSettings)
        {
            try
            {
                // The question names the environment; declining returns before anything is deleted
                // or reloaded.
                var result = await _notificationService.ShowConfirm("Delete Environment", $"Are you sure you would like to delete the environment '{workspaceSettings.Name}'?");
                if (!result)
                {
                    return;
                }

                try
                {
                    // Deletion is by Id alone, so a renamed environment is still found.
                    _workspaceRepositoryService.DeleteWorkspace(workspaceSettings.Id);
                }
                catch (Exception ex)
                {
                    // The failure is rethrown with a message naming the environment, and the
                    // repository's exception is kept as the inner exception; the finally reload
                    // runs before the outer catch shows it.
                    throw new Exception("Unable to delete the environment '" + workspaceSettings.Name + "'.", ex);
                }
                finally
                {
                    LoadWorkspaceViewModels();
                }
            }
            catch (Exception ex)
            {
                // Errors from the prompt, the wrapped delete failure and a null row object all end
                // up here and are shown to the user.
                this._notificationService.ShowError(ex);
            }
        }
    }
}
