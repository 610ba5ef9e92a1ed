/*
 * Contract for notices shown to the user: errors built from exceptions, warnings, alerts, yes/no
 * confirms and text prompts with optional masking, backed by a Telerik notification and MudBlazor
 * dialogs.
 */
using MudBlazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Notification;

public interface IUserNotifyService
{
    void ShowError(Exception ex);
    TelerikNotification Notification { get; set; }
    Task ShowAlert(string title, string message);
    Task<bool> ShowConfirm(string title, string message);
    Task<string> ShowPrompt(string title, string prompt, string defaultValue = "", bool maskText = false, List<string> existingTemplates = null);
    void ShowWarning(string warningText);
    IDialogReference GetConfirmDialog(string title, string prompt);
}
