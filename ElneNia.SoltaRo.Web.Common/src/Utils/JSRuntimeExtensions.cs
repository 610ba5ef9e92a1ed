using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.Web.Common.Utils;

public static class JSRuntimeExtensions
{
    /// <summary>
    /// Opens the address in a new browser tab (window.open with "_blank").
    /// </summary>
    public static async Task LaunchNewTab(this IJSRuntime jsRuntime, string url)
    {
        await jsRuntime.InvokeVoidAsync("open", url, "_blank");
    }
}
