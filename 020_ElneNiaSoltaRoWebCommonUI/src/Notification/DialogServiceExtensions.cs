using Microsoft.AspNetCore.Components;

namespace MudBlazor;

/// <summary>
/// The synchronous IDialogService.Show of the MudBlazor 7 API that the views call; MudBlazor 9
/// only has ShowAsync, which adds the dialog to the provider on the caller's renderer and returns
/// its reference.
/// </summary>
public static class DialogServiceExtensions
{
    public static IDialogReference Show<TComponent>(this IDialogService dialogService, string title,
        DialogParameters parameters = null, DialogOptions dialogOptions = null) where TComponent : IComponent
    {
        return dialogService.ShowAsync<TComponent>(title, parameters ?? new DialogParameters(), dialogOptions ?? new DialogOptions())
            .GetAwaiter().GetResult();
    }
}
