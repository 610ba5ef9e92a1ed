/*
 * Streams one URL's body into a file block by block and raises ProgressChanged after every block
 * is written. Each instance owns its HttpClient, which Dispose releases, so each download uses its
 * own instance, disposed after StartDownload completes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.Utils.Service;

/// <summary>
/// Downloads a URL to a file, reporting the bytes received (and the percentage when the size is
/// known) after each block written.
/// </summary>
public class HttpClientDownloadWithProgress : IDisposable
{
    public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

    private readonly string _downloadUrl;
    private readonly string _destinationFilePath;
    private readonly HttpClient _httpClient = new();

    public event ProgressChangedHandler ProgressChanged;

    public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
    {
        _downloadUrl = downloadUrl;
        _destinationFilePath = destinationFilePath;
    }

    public async Task StartDownload()
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory. A non-success status throws before the file is created.
        using var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // This is null when the server sends no Content-Length, and the percentage is then
        // reported as null.
        var totalBytes = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync();
        // FileMode.Create overwrites an existing file at the destination path.
        await using var target = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            // Example: 81920 of 163840 bytes gives 50. A total that is 0 or unknown gives null.
            ProgressChanged?.Invoke(totalBytes, received,
                totalBytes > 0 ? Math.Round((double)received / totalBytes.Value * 100, 2) : null);
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
