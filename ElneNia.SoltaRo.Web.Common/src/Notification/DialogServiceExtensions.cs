using Microsoft.AspNetCore.Components;

namespace MudBlazor;

/// <summary>
/// The synchronous IDialogService.Show of the MudBlazor 7 API that the views call; MudBlazor 9
/// only has ShowAsync, which adds the dialog to the provider on the caller's renderer and returns
/// its reference. ShowAsync waits for the dialog's first render, which the caller's renderer only
/// does once the caller returns, so the reference is taken as the provider is handed it.
/// </summary>
public static class DialogServiceExtensions
{
    public static IDialogReference Show<TComponent>(this IDialogService dialogService, string title,
        DialogParameters parameters = null, DialogOptions dialogOptions = null) where TComponent : IComponent
    {
        IDialogReference shown = null;
        Func<IDialogReference, Task> capture = reference =>
        {
            shown = reference;
            return Task.CompletedTask;
        };
        dialogService.DialogInstanceAddedAsync += capture;
        try
        {
            var task = dialogService.ShowAsync<TComponent>(title, parameters ?? new DialogParameters(), dialogOptions ?? new DialogOptions());
            return task.IsCompleted ? task.GetAwaiter().GetResult() : shown;
        }
        finally
        {
            dialogService.DialogInstanceAddedAsync -= capture;
        }
    }
}
