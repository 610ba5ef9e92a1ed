using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.Web.Common.Utils;

/// <summary>
/// Hands a file to the browser as a download, and reads the file chosen in a file input, through
/// the module wwwroot/fileExporter.js of this library.
/// </summary>
public static class FileExporter
{
    private const string ModulePath = "./_content/ElneNia.SoltaRo.Web.Common/fileExporter.js";

    public static async Task Save(IJSRuntime jsRuntime, byte[] data, string mimeType, string fileName)
    {
        await using var module = await jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath);
        await module.InvokeVoidAsync("save", fileName, mimeType ?? "application/octet-stream", data ?? Array.Empty<byte>());
    }

    /// <summary>
    /// The first file chosen in the file input with id inputId; null when none is chosen.
    /// </summary>
    public static async Task<UploadedFile> Upload(IJSRuntime jsRuntime, string inputId)
    {
        await using var module = await jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath);
        return await module.InvokeAsync<UploadedFile>("upload", inputId);
    }
}

public class UploadedFile
{
    public string Name { get; set; }
    public string ContentType { get; set; }
    public byte[] Data { get; set; }
}
