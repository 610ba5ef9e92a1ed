/*
 * Holds a file's full content as a byte array, with its MIME type and name.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Storage;

public class FileBackupInfo
{
    public byte[] FileStream { get; set; }

    public string MimeType { get; set; }

    public string Name { get; set; }
}
