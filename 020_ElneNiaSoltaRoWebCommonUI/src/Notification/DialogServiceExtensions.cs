using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace MudBlazor;

/// <summary>
/// The synchronous IDialogService.Show of the MudBlazor 7 API that the views call; MudBlazor 9
/// only has ShowAsync, which adds the dialog to the provider on the caller's renderer and returns
/// its reference once the dialog has rendered. Called from a handler on that renderer, the
/// rendering waits for the handler, so the reference is handed back at once and its Result
/// follows the shown dialog.
/// </summary>
public static class DialogServiceExtensions
{
    public static IDialogReference Show<TComponent>(this IDialogService dialogService, string title,
        DialogParameters parameters = null, DialogOptions dialogOptions = null) where TComponent : IComponent
    {
        var shown = dialogService.ShowAsync<TComponent>(title, parameters ?? new DialogParameters(), dialogOptions ?? new DialogOptions());
        if (shown.IsCompletedSuccessfully)
            return shown.Result;
        var reference = DispatchProxy.Create<IDialogReference, ShownDialogReference>();
        ((ShownDialogReference)(object)reference).Shown = shown;
        return reference;
    }

    /// <summary>
    /// A dialog reference while its dialog is still being shown: Result waits for the dialog, the
    /// other members go to the shown reference once it is there.
    /// </summary>
    public class ShownDialogReference : DispatchProxy
    {
        internal Task<IDialogReference> Shown;

        private async Task<DialogResult> ResultAsync() => await (await Shown).Result;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == "get_Result")
                return ResultAsync();
            if (Shown.IsCompletedSuccessfully)
                return targetMethod.Invoke(Shown.Result, args);
            if (targetMethod.ReturnType == typeof(void))
            {
                Shown.ContinueWith(t => targetMethod.Invoke(t.Result, args), TaskContinuationOptions.OnlyOnRanToCompletion);
                return null;
            }
            return targetMethod.Invoke(Shown.GetAwaiter().GetResult(), args);
        }
    }
}
