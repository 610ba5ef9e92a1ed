/*
 * Helpers for building and reading zip archives with System.IO.Compression, plus one that runs an
 * external archiver process. The ZipItem and ZipStream methods each add one entry, from text, a
 * serialized object or a stream, and ZipReadEntry looks an entry up by name. CreateEntryFromAny
 * and CreateEntryFromDirectory call each other to add a file or a whole directory tree.
 * CombineZipArchives merges several archives into one stream obtained from a StreamFactory. Every
 * writing method needs an archive opened in Create or Update mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using ElneNia.Utils.Service;

namespace ElneNia.Utils.Static
{
    public static class ZipUtils
    {
        /// <summary>
        /// Throws before starting anything if the executable path does not exist; any failure while
        /// building or running the process is rethrown with the original as inner exception.
        /// </summary>
        public static void RarFiles(string winRarExe, string outputFile, List<string> files)
        {
            if (!File.Exists(winRarExe))
            {
                throw new Exception("Invalid WinRar Path");
            }

            try
            {
                var combinedFiles = string.Join(" ", files.Select(QuoteArgument));

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.ErrorDialog = false;
                startInfo.UseShellExecute = true;
                // The command line is an A command followed by the quoted archive path, all quoted
                // input paths, and the -ep1 and -r switches.
                startInfo.Arguments = $"A {QuoteArgument(outputFile)} {combinedFiles} -ep1 -r";
                startInfo.FileName = winRarExe;
                startInfo.CreateNoWindow = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                
                // Blocks the calling thread until the external process exits; its exit code is not
                // checked.
                Process.Start(startInfo).WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception("Error compressing files with winrar", ex);
            }
        }

        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed, not escaped, and null becomes an empty quoted
            // argument, so a"b c is passed as "ab c".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        public static void ZipItem<T>(this ZipArchive zip, string entryName, T item)
        {
            // The object is serialized with System.Text.Json defaults and stored as a text entry
            // through the string overload.
            ZipItem(zip, entryName, JsonSerializer.Serialize(item));
        }

        public static void ZipItem(this ZipArchive zip, string entryName, string textToZip)
        {
            using (var stream = zip.CreateEntry(entryName).Open())
            {    
                // Disposing the writer flushes its UTF-8 text and closes the entry stream; in a
                // Create-mode archive that entry must be closed before another can be opened.
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(textToZip);
                }
            }
        }

        public static void ZipStream(this ZipArchive zip, string entryName, Stream stream)
        {
            // The source is rewound first, so it must be seekable, and its whole content is
            // copied; the source is left open and positioned at its end.
            stream.Seek(0, SeekOrigin.Begin);

            using (var zipStream = zip.CreateEntry(entryName).Open())
            {    
                stream.CopyTo(zipStream);
            }
        }

        public static string ZipReadEntry(ZipArchive zip, string entryName)
        {
            // Compares Name, the file-name part of the entry, so the first entry with that name in
            // any folder is returned; null means nothing matched.
            var entry = zip.Entries.FirstOrDefault(x => x.Name == entryName);

            if (entry == null)
            {
                return null;
            }

            return entry.Open().ReadContents();
        }

        #region Helper Methods

        public static void CreateEntryFromAny(this ZipArchive archive, string sourceName, string entryName = "")
        {
            var fileName = Path.GetFileName(sourceName);
            // Entry paths nest by joining the parent entry name with the item's own name, using
            // the platform's path separator; for a directory this becomes the prefix for all its
            // children.
            var entryPath = Path.Combine(entryName, fileName);
            var attributes = File.GetAttributes(sourceName);

            // Directories are handled by CreateEntryFromDirectory, which calls back here for each
            // child, so an empty folder produces no entry.
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                archive.CreateEntryFromDirectory(sourceName, entryPath);
                return;
            }

            try
            {
                archive.CreateEntryFromFile(sourceName, entryPath, CompressionLevel.Fastest);
            }
            catch (Exception) 
            {
                // If we get file is in use, try to copy it
                using (var source = new FileStream(sourceName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The source was opened with FileShare.ReadWrite so it can be read even while
                    // another process holds it open for writing; count numbers the copy.
                    var count = 1;
                    var destFile = sourceName;

                    // destFile starts as the source path, which exists, so at least one suffix is
                    // tried; for report.log, with report_1.log already present, the copy goes to
                    // report_2.log.
                    while (File.Exists(destFile))
                    {
                        destFile = Path.Combine(Path.GetDirectoryName(sourceName), $"{Path.GetFileNameWithoutExtension(sourceName)}_{count++}{Path.GetExtension(sourceName)}");
                    }

                    using (var destination = new FileStream(destFile, FileMode.Create))
                    {
                        byte[] buffer = new byte[65536];
                        int bytesRead;
                        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destination.Write(buffer, 0, bytesRead);
                        }
                    }

                    // The entry is made from the copy, under the same entry path the original
                    // would have used.
                    archive.CreateEntryFromFile(destFile, entryPath, CompressionLevel.Fastest);
                }
            }
        }

        public static void CreateEntryFromDirectory(this ZipArchive archive, string sourceDirName, string entryName = "")
        {
            // Files are added before subdirectories, each under the same entryName.
            foreach (var item in Directory.GetFiles(sourceDirName).Concat(Directory.GetDirectories(sourceDirName)).ToArray())
            {
                archive.CreateEntryFromAny(item, entryName);
            }
        }

        /// <summary>
        /// The output stream comes from streamFactory and leaveOpen keeps it open so it can be
        /// returned. Each source ZipArchive is disposed after copying, which also closes its input
        /// stream. Entries with the same full name in different sources are all kept.
        /// </summary>
        public static Stream CombineZipArchives(List<Stream> archiveStreams, StreamFactory streamFactory)
        {
            var stream = streamFactory.CreateStream();

            using (ZipArchive combinedZip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var archiveStream in archiveStreams)
                {
                    using (ZipArchive sourceZip = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                    {
                        CopyEntries(sourceZip, combinedZip);
                    }
                }
            }

            // The combined archive writes its central directory when disposed, so flushing and
            // rewinding happen only after the using block; the caller receives the stream at
            // position 0.
            stream.Flush();
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        private static void CopyEntries(ZipArchive sourceZip, ZipArchive combinedZip)
        {
            foreach (var entry in sourceZip.Entries)
            {
                // Entries keep their full relative paths and are recompressed at the default
                // level; contents are copied one entry at a time.
                var newEntry = combinedZip.CreateEntry(entry.FullName);

                using (var sourceStream = entry.Open())
                using (var destStream = newEntry.Open())
                {
                    sourceStream.CopyTo(destStream);
                }
            }
        }

        #endregion
    }
}
