/*
 * Renders a workspace drop-down in the drawer with one item per workspace from the user session,
 * marking the active one with a solid, selected icon. Choosing a different workspace asks for
 * confirmation, makes it active in the session and reloads the current URI with forceLoad, so the
 * app rebuilds for that workspace. The component subscribes to the repository's OnSettingsChanged
 * event and re-renders when workspace settings change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Pages;

public class WorkspaceSelector : ComponentBase
{
    #region Services

    [Inject] private IUserSession userSession { get; set; }
    [Inject] private NavigationManager NavMgr { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private IWorkspaceRepositoryService _workspaceRepositoryService { get; set; }
    #endregion

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "Id", "mainview_button_workspaces");
        builder.AddAttribute(2, "class", "k-drawer-workspace-item");
        builder.AddAttribute(3, "title", "Select Workspace");
        builder.OpenComponent<TelerikDropDownButton>(4);
        builder.AddAttribute(5, "DropDownButtonContent", (RenderFragment)(buttonContent =>
            buttonContent.AddMarkupContent(6, "<i class=\"fa far fa-server\"></i>")));
        builder.AddAttribute(7, "DropDownButtonItems", (RenderFragment)BuildWorkspaceItems);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The workspace list is fetched again on each render, and an empty list yields a drop-down
    /// with no items.
    /// </summary>
    private void BuildWorkspaceItems(RenderTreeBuilder builder)
    {
        foreach (var workspaceSettings in userSession.GetUserWorkspaces())
        {
            builder.OpenComponent<DropDownButtonItem>(8);
            // Each foreach iteration has its own variable, so every item's callback captures its
            // own workspace.
            builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveWorkspace(workspaceSettings)));
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(itemContent =>
            {
                itemContent.OpenElement(11, "div");
                itemContent.AddAttribute(12, "class", "k-button-text");
                // The active item is found by comparing ids and gets the solid icon plus
                // k-selected; the others get the regular icon.
                if (userSession.GetWorkspaceId() == workspaceSettings.Id)
                {
                    itemContent.AddMarkupContent(13, "<i class=\"telerik-blazor k-selected k-button-icon fa fas fa-database\"></i>");
                }
                else
                {
                    itemContent.AddMarkupContent(14, "<i class=\"telerik-blazor k-button-icon fa far fa-database\"></i>");
                }
                itemContent.OpenElement(15, "label");
                itemContent.AddContent(16, workspaceSettings.Name);
                itemContent.CloseElement();
                itemContent.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    protected override Task OnInitializedAsync()
    {
        // The event may be raised outside the renderer's context, which is why the handler goes
        // through InvokeAsync.
        _workspaceRepositoryService.OnSettingsChanged += WorkspaceRepositoryServiceOnOnSettingsChanged;
        return base.OnInitializedAsync();
    }

    private void WorkspaceRepositoryServiceOnOnSettingsChanged()
    {
        // InvokeAsync moves StateHasChanged onto the renderer's synchronization context before
        // re-rendering.
        InvokeAsync(StateHasChanged);
    }

    private async Task SetActiveWorkspace(WorkspaceSettings workspaceSettings)
    {
        try
        {
            // Picking the workspace that is already active does nothing, not even the confirmation
            // prompt.
            if (userSession.GetWorkspaceId() == workspaceSettings.Id)
            {
                return;
            }
            var shouldSwitch = await _notificationService.ShowConfirm("Switch Environment", $"Are you sure you want to switch to the environment '{workspaceSettings.Name}'. Any unsaved changes will be discarded.");

            if (!shouldSwitch) return;

            await userSession.SetActiveWorkspace(workspaceSettings.Id);

            // The full reload drops all in-memory UI state, which is what the prompt's warning
            // about unsaved changes refers to.
            NavMgr.NavigateTo(NavMgr.Uri, true);
        }
        catch (Exception e)
        {
            // Failures from the prompt or the switch are shown to the user instead of being
            // thrown.
            _notificationService.ShowError(e);
        }
    }
}
