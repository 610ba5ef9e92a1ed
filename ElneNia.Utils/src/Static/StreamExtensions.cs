/*
 * Stream helpers for copying, reading, saving, loading, encoding and compressing. Most methods
 * call Rewind before and after their work, so the same stream can go through several helpers in
 * turn without resetting its position; Rewind only seeks on seekable streams, so a non-seekable
 * stream is read from wherever it stands. The SafeDispose overloads swallow any exception from
 * Close or Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using ElneNia.Utils.Service;

namespace ElneNia.Utils.Static
{
    public static class StreamExtensions
    {
        public static bool HasContent(this Stream s)
        {
            return s != null && s.CanRead && s.Length > 0;
        }

        public static void SafeDispose(this Stream s)
        {
            // Close and Dispose are tried separately, so a failure in one still lets the other
            // run.
            try
            {
                s?.Close();
            }
            catch
            {
            }

            try
            {
                s?.Dispose();
            }
            catch
            {
            }
        }

        public static void SafeDispose(this IDisposable obj)
        {
            try
            {
                obj?.Dispose();
            }
            catch
            {
            }
        }
        public static Stream CopyTo(this Stream s)
        {
            // Returns a new MemoryStream holding the whole source, with both streams left at
            // position 0.
            var target = new MemoryStream();
            s.Rewind();
            s.CopyTo(target);
            target.Rewind();
            s.Rewind();
            return target;
        }

        public static async Task<Stream> CopyToAsync(this Stream s)
        {
            var target = new MemoryStream();
            s.Rewind();
            await s.CopyToAsync(target);
            target.Rewind();
            s.Rewind();
            return target;
        }

        public static void CopyTo(this Stream s, Stream targetStream = null, bool rewind = false)
        {
            targetStream = targetStream ?? new MemoryStream();
            s.Rewind();
            s.CopyTo(targetStream);
            if (rewind)
            {
                targetStream.Rewind();
                s.Rewind();
            }
        }

        public static async Task CopyToAsync(this Stream s, Stream targetStream = null, bool rewind = false)
        {
            targetStream = targetStream ?? new MemoryStream();
            s.Rewind();
            await s.CopyToAsync(targetStream);
            if (rewind)
            {
                targetStream.Rewind();
                s.Rewind();
            }
        }

        public static void LoadFromFile(this Stream stream, string path)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (Stream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The named rewind argument picks the CopyTo extension with a rewind parameter,
                // which writes into stream from its current position and then rewinds both
                // streams.
                file.CopyTo(stream, rewind: true);
            }

            stream.Rewind();
        }

        public static void SaveToFile(this Stream s, string path)
        {
            s.Rewind();

            // File.Create replaces any existing file at path.
            using (Stream file = File.Create(path))
            {
                s.CopyTo(file);
                file.Close();
            }

            s.Rewind();
        }

        public static string ReadContents(this Stream s)
        {
            using (var sr = new RewindStreamReader(s))
            {
                var result = sr.ReadToEnd();
                s.Rewind();
                return result;
            }
        }

        public static async Task<string> ReadContentsAsync(this Stream s)
        {
            using (var sr = new RewindStreamReader(s))
            {
                var result = await sr.ReadToEndAsync();
                s.Rewind();
                return result;
            }
        }

        public static List<string> ReadAllLines(this Stream s)
        {
            var lines = new List<string>();
            using (var sr = new RewindStreamReader(s))
            {
                while (!sr.EndOfStream)
                {
                    lines.Add(sr.ReadLine());
                }
            }

            s.Rewind();

            return lines;
        }

        public static List<Stream> ReadAllLinesToStream(this Stream s)
        {
            var lines = new List<Stream>();
            using (var sr = new RewindStreamReader(s))
            {
                while (!sr.EndOfStream)
                {
                    MemoryStream memoryStream = new MemoryStream();
                    // leaveOpen true keeps each MemoryStream usable after its writer is disposed;
                    // each holds one line's UTF-8 text without the line break and is left
                    // positioned at its end.
                    using (StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8, 1024, true))
                    {
                        string line = sr.ReadLine() ?? string.Empty;
                        streamWriter.Write(line.ToCharArray());
                        streamWriter.Flush();
                        lines.Add(memoryStream);
                    }
                }
            }

            s.Rewind();

            return lines;
        }

        public static void Rewind(this Stream s)
        {
            if (s.CanSeek)
            {
                s.Seek(0, SeekOrigin.Begin);
            }
        }

        public static Stream ToStream(this string s, Encoding encoding)
        {
            // The returned stream starts at position 0 and holds s encoded with the given
            // encoding.
            return new MemoryStream(encoding.GetBytes(s));
        }

        public static byte[] ToBytes(this Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.Rewind();
                // The named rewind argument picks the extension overload, which copies from
                // position 0 and rewinds the source again afterwards; ToArray ignores the position
                // of ms.
                stream.CopyTo(ms, rewind: true);
                ms.Rewind();
                return ms.ToArray();
            }
        }

        public static string ToBase64String(this Stream stream)
        {
            stream.Rewind();
            return stream.ToBytes().ToBase64String();
        }

        public static string ToBase64String(this byte[] bytes)
        {
            return System.Convert.ToBase64String(bytes, 0, bytes.Length);
        }

        public static byte[] CompressByteArray(this Stream stream)
        {
            stream.Rewind();
            var bytes = stream.ToBytes();
            using (var resultStream = new MemoryStream())
            {
                // This writes raw Deflate data with no gzip header. The DeflateStream must be
                // disposed before ToArray so that its final block is flushed into resultStream;
                // ToArray still works even though that dispose also closes resultStream.
                using (var gzipStream = new DeflateStream(resultStream, CompressionMode.Compress))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }

                return resultStream.ToArray();
            }

        }

    }
}
