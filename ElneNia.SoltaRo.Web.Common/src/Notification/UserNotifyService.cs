using Microsoft.Extensions.Logging;
using MudBlazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Notification;

/// <summary>
/// One per user session. Errors and warnings go to the page's TelerikNotification (which the page
/// hands in through Notification) and to the log; alerts, confirmations and prompts are MudBlazor
/// dialogs.
/// </summary>
public class UserNotifyService : IUserNotifyService
{
    private readonly IDialogService _dialogService;
    private readonly ILogger<UserNotifyService> _logger;

    public UserNotifyService(IDialogService dialogService, ILogger<UserNotifyService> logger = null)
    {
        _dialogService = dialogService;
        _logger = logger;
    }

    public TelerikNotification Notification { get; set; }

    /// <summary>
    /// Shows the message with the inner exception's message after it; without a notification on
    /// the page the error is shown as an alert.
    /// </summary>
    public void ShowError(Exception ex)
    {
        _logger?.LogError(ex, ex?.Message);
        var text = ex?.InnerException == null ? ex?.Message : $"{ex.Message} ({ex.InnerException.Message})";
        if (Notification != null)
            Notification.Show(new NotificationModel { Text = text, ThemeColor = "error", CloseAfter = 0 });
        else
            _ = ShowAlert("Error", text);
    }

    public void ShowWarning(string warningText)
    {
        _logger?.LogWarning(warningText);
        if (Notification != null)
            Notification.Show(new NotificationModel { Text = warningText, ThemeColor = "warning" });
        else
            _ = ShowAlert("Warning", warningText);
    }

    public async Task ShowAlert(string title, string message)
    {
        await _dialogService.ShowMessageBoxAsync(title, message, yesText: "OK");
    }

    public async Task<bool> ShowConfirm(string title, string message)
    {
        return await _dialogService.ShowMessageBoxAsync(title, message, yesText: "Yes", cancelText: "No") == true;
    }

    /// <summary>
    /// The text entered, or null when the dialog is cancelled.
    /// </summary>
    public async Task<string> ShowPrompt(string title, string prompt, string defaultValue = "", bool maskText = false, List<string> existingTemplates = null)
    {
        var parameters = new DialogParameters
        {
            { nameof(PromptDialog.Prompt), prompt },
            { nameof(PromptDialog.Value), defaultValue },
            { nameof(PromptDialog.MaskText), maskText },
            { nameof(PromptDialog.ExistingTemplates), existingTemplates },
        };
        var dialog = await _dialogService.ShowAsync<PromptDialog>(title, parameters);
        var result = await dialog.Result;
        return result == null || result.Canceled ? null : result.Data as string;
    }

    /// <summary>
    /// The open Yes/No dialog; its Result tells the answer (Yes gives true, No cancels).
    /// </summary>
    public IDialogReference GetConfirmDialog(string title, string prompt)
    {
        var parameters = new DialogParameters
        {
            { nameof(MudMessageBox.Message), prompt },
            { nameof(MudMessageBox.YesText), "Yes" },
            { nameof(MudMessageBox.CancelText), "No" },
        };
        // The dialog is added at once and renders after this call returns: waiting here for its render
        // would block the page's own thread, which that render needs.
        IDialogReference reference = null;
        Task Added(IDialogReference added) { reference ??= added; return Task.CompletedTask; }
        _dialogService.DialogInstanceAddedAsync += Added;
        try { _ = _dialogService.ShowAsync<MudMessageBox>(title, parameters); }
        finally { _dialogService.DialogInstanceAddedAsync -= Added; }
        return reference;
    }
}
