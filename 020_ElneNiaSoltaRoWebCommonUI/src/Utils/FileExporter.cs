using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.Web.Common.Utils;

/// <summary>
/// Hands a file to the user's browser as a download (the host page's saveAsFile function).
/// </summary>
public static class FileExporter
{
    public static void Save(IJSRuntime jsRuntime, byte[] data, string mimeType, string fileName)
    {
        _ = jsRuntime.InvokeVoidAsync("saveAsFile", fileName, Convert.ToBase64String(data ?? Array.Empty<byte>()), mimeType).AsTask();
    }
}
