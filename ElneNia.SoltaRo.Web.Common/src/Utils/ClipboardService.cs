using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.Web.Common.Utils;

/// <summary>
/// Copies text to and reads text from the user's clipboard through the browser (navigator.clipboard).
/// </summary>
public class ClipboardService
{
    private readonly IJSRuntime _jsRuntime;

    public ClipboardService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public ValueTask WriteTextAsync(string text)
    {
        return _jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text ?? string.Empty);
    }

    public ValueTask<string> ReadTextAsync()
    {
        return _jsRuntime.InvokeAsync<string>("navigator.clipboard.readText");
    }
}
