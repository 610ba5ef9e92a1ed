using System.IO;
using System.IO.Compression;

namespace ElneNia.Utils.Static;

/// <summary>
/// Raw Deflate compression of byte arrays, as the archive database stores its file and HAR blobs.
/// </summary>
public static class ByteArrayExtensions
{
    public static byte[] Compress(this byte[] data)
    {
        using var result = new MemoryStream();
        using (var deflate = new DeflateStream(result, CompressionMode.Compress))
        {
            deflate.Write(data, 0, data.Length);
        }
        return result.ToArray();
    }

    public static byte[] Decompress(this byte[] data)
    {
        using var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        using var result = new MemoryStream();
        deflate.CopyTo(result);
        return result.ToArray();
    }
}
