using Microsoft.AspNetCore.StaticFiles;

namespace ElneNia.Utils.Static;

/// <summary>
/// The MIME type of a file by its extension, from ASP.NET Core's table; unknown extensions give
/// "application/octet-stream".
/// </summary>
public class ContentTypeUtil
{
	private readonly FileExtensionContentTypeProvider _provider = new();

	public static ContentTypeUtil Instance { get; } = new();

	public string GetMimeType(string fileName)
	{
		return _provider.TryGetContentType(fileName ?? string.Empty, out var contentType) ? contentType : "application/octet-stream";
	}
}
