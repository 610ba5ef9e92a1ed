/*
 * Owns a randomly named working directory under a base path and hands out fresh file paths inside
 * it. Disposing the service deletes that directory and everything in it, ignoring any item that
 * cannot be removed.
 */
using System;
using System.IO;

namespace ElneNia.Utils.Service
{
    public class FileStorageService : IFileStorageService, IDisposable
    {
        private readonly string _tempDir;

        public static FileStorageService CreateInstance(string basePath, string prefix = "rw_")
        {
            int maxCounter = 20;
            string tempDir = null;
            // Draws random names until one is not taken yet. After 20 names that already exist,
            // the next pass throws, even if the newly drawn name would have been free.
            while (tempDir == null || Directory.Exists(tempDir))
            {
                tempDir = Path.Combine(basePath, prefix + Path.GetRandomFileName());

                if (maxCounter-- <= 0)
                {
                    throw new Exception("Unable to create a temp folder");
                }
            }

            return new FileStorageService(tempDir);
        }

        public FileStorageService(string tempDir)
        {
            _tempDir = tempDir;
            Directory.CreateDirectory(_tempDir);
        }

        public string GetWorkingDirectory()
        {
            return _tempDir;
        }

        /// <summary>
        /// Only builds a path; no file is created. The random name's own extension is dropped and
        /// the given one appended as is, so the argument should include its dot, e.g. ".txt".
        /// </summary>
        public string GetTempFile(string extension)
        {
            return Path.Combine(GetWorkingDirectory(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension);
        }

        public void Dispose()
        {

            DeleteDirectory(_tempDir);

        }

        /// <summary>
        /// Clears attributes such as read-only before deleting each file, recurses into subfolders,
        /// then removes the now-empty folder. Failures are ignored, so anything still in use stays
        /// behind without an error.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            if (!Directory.Exists(target_dir))
                return; // nothing to delete

            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception)
                {
                    // don't care
                }
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }
            try
            {
                Directory.Delete(target_dir, false);
            }
            catch (Exception)
            {
                // don't care
            }

        }
    }
}
