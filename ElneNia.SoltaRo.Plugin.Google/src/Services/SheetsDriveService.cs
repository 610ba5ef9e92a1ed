using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Google.Services;

/// <summary>
/// One file or folder of a Google Drive, as the Drive v3 API lists it.
/// </summary>
public class DriveFile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public long? Size { get; set; }
    public DateTime? CreatedTime { get; set; }
    public DateTime? ModifiedTime { get; set; }
}

/// <summary>
/// Google Drive v3 over its REST API, signed in with a service account key (JSON) that
/// impersonates a user of the domain when one is given. Folders are addressed by a '/'-separated
/// path below the drive's root (My Drive, or the shared drive DriveId names).
/// </summary>
public class SheetsDriveService
{
    public const string FolderMimeType = "application/vnd.google-apps.folder";
    public const string SpreadsheetMimeType = "application/vnd.google-apps.spreadsheet";
    private const string XlsxMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// The Google APIs root every service calls; the start may point it elsewhere.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://www.googleapis.com/";

    private readonly ConfigurableHttpClient _httpClient;

    public SheetsDriveService(string keyJson, string applicationName, string impersonateEmail)
    {
        var credential = CredentialFactory.FromJson<ServiceAccountCredential>(keyJson).ToGoogleCredential()
            .CreateScoped("https://www.googleapis.com/auth/drive");
        if (!string.IsNullOrEmpty(impersonateEmail))
        {
            credential = credential.CreateWithUser(impersonateEmail);
        }

        var args = new CreateHttpClientArgs { ApplicationName = applicationName, GZipEnabled = false };
        args.Initializers.Add(credential);
        _httpClient = new global::Google.Apis.Http.HttpClientFactory().CreateHttpClient(args);
    }

    private static string Url(string path) => BaseUrl.TrimEnd('/') + "/" + path;

    private async Task<JObject> SendJson(HttpRequestMessage request)
    {
        using var response = await _httpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Google Drive: {(int)response.StatusCode} {body}");
        }
        return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
    }

    public async Task Test()
    {
        await SendJson(new HttpRequestMessage(HttpMethod.Get, Url("drive/v3/about?fields=user")));
    }

    private static string Quote(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    private static string RootId(string driveId) => string.IsNullOrEmpty(driveId) ? "root" : driveId;

    private async Task<List<DriveFile>> List(string driveId, string query)
    {
        var url = "drive/v3/files?q=" + Uri.EscapeDataString(query + " and trashed = false")
                  + "&fields=" + Uri.EscapeDataString("files(id,name,mimeType,size,createdTime,modifiedTime)")
                  + "&supportsAllDrives=true&includeItemsFromAllDrives=true"
                  + (string.IsNullOrEmpty(driveId) ? "" : "&corpora=drive&driveId=" + Uri.EscapeDataString(driveId));
        var result = await SendJson(new HttpRequestMessage(HttpMethod.Get, Url(url)));
        return result["files"]?.ToObject<List<DriveFile>>() ?? new List<DriveFile>();
    }

    /// <summary>
    /// The folders directly in the given folder; a null folder id is the drive's root.
    /// </summary>
    public Task<List<DriveFile>> GetFolders(string driveId, string parentFolderId)
    {
        return List(driveId, $"{Quote(parentFolderId ?? RootId(driveId))} in parents and mimeType = {Quote(FolderMimeType)}");
    }

    public Task<List<DriveFile>> GetFiles(string driveId, string folderId)
    {
        return List(driveId, $"{Quote(folderId ?? RootId(driveId))} in parents and mimeType != {Quote(FolderMimeType)}");
    }

    /// <summary>
    /// Walks the path from the drive's root; a missing folder is created when create is set, and
    /// gives null otherwise.
    /// </summary>
    public async Task<string> GetFolderId(string driveId, string folderPath, bool create)
    {
        var folderId = RootId(driveId);
        foreach (var name in (folderPath ?? "").Split('/', '\\').Where(x => x.Length > 0))
        {
            var found = (await List(driveId, $"{Quote(folderId)} in parents and mimeType = {Quote(FolderMimeType)} and name = {Quote(name)}")).FirstOrDefault();
            if (found == null)
            {
                if (!create)
                {
                    return null;
                }
                var request = new HttpRequestMessage(HttpMethod.Post, Url("drive/v3/files?supportsAllDrives=true"))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { name, mimeType = FolderMimeType, parents = new[] { folderId } }),
                        Encoding.UTF8, "application/json")
                };
                found = (await SendJson(request)).ToObject<DriveFile>();
            }
            folderId = found.Id;
        }
        return folderId;
    }

    /// <summary>
    /// Uploads the content (of type mimeType) as fileName into the folder, stored as driveType
    /// (a Google sheet when that is the spreadsheet type). A file of that name already in the
    /// folder is replaced in place, so its id and sharing stay.
    /// </summary>
    public async Task<DriveFile> CreateOrUpdateFile(string driveId, string folderPath, string fileName, string driveType, Stream content, string mimeType)
    {
        var folderId = await GetFolderId(driveId, folderPath, true);
        var existing = (await List(driveId, $"{Quote(folderId)} in parents and name = {Quote(fileName)}")).FirstOrDefault();

        object metadata = existing == null
            ? new { name = fileName, mimeType = driveType, parents = new[] { folderId } }
            : new { name = fileName, mimeType = driveType };
        var multipart = new MultipartContent("related")
        {
            new StringContent(JsonConvert.SerializeObject(metadata), Encoding.UTF8, "application/json"),
            new StreamContent(content) { Headers = { ContentType = new MediaTypeHeaderValue(mimeType ?? "application/octet-stream") } }
        };
        var request = existing == null
            ? new HttpRequestMessage(HttpMethod.Post, Url("upload/drive/v3/files?uploadType=multipart&supportsAllDrives=true"))
            : new HttpRequestMessage(HttpMethod.Patch, Url($"upload/drive/v3/files/{existing.Id}?uploadType=multipart&supportsAllDrives=true"));
        request.Content = multipart;
        return (await SendJson(request)).ToObject<DriveFile>();
    }

    public async Task<DriveFile> GetFile(string fileId)
    {
        var url = $"drive/v3/files/{Uri.EscapeDataString(fileId)}?supportsAllDrives=true&fields=" + Uri.EscapeDataString("id,name,mimeType,size,createdTime,modifiedTime");
        return (await SendJson(new HttpRequestMessage(HttpMethod.Get, Url(url)))).ToObject<DriveFile>();
    }

    /// <summary>
    /// The file's content; a Google sheet is exported as an xlsx workbook.
    /// </summary>
    public async Task<Stream> Download(DriveFile file)
    {
        var url = file.MimeType == SpreadsheetMimeType
            ? $"drive/v3/files/{Uri.EscapeDataString(file.Id)}/export?mimeType=" + Uri.EscapeDataString(XlsxMimeType)
            : $"drive/v3/files/{Uri.EscapeDataString(file.Id)}?alt=media&supportsAllDrives=true";
        using var response = await _httpClient.GetAsync(Url(url));
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Google Drive: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        }
        return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
    }

    public async Task Delete(string fileId)
    {
        await SendJson(new HttpRequestMessage(HttpMethod.Delete, Url($"drive/v3/files/{Uri.EscapeDataString(fileId)}?supportsAllDrives=true")));
    }

    public async Task Rename(string fileId, string newName)
    {
        await SendJson(new HttpRequestMessage(HttpMethod.Patch, Url($"drive/v3/files/{Uri.EscapeDataString(fileId)}?supportsAllDrives=true"))
        {
            Content = new StringContent(JsonConvert.SerializeObject(new { name = newName }), Encoding.UTF8, "application/json")
        });
    }
}
