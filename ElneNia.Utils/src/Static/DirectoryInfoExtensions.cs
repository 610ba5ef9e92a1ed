/*
 * Copies a directory tree: the destination is created, every subdirectory is recreated under it,
 * and every file is copied with overwrite on. Each destination path comes from replacing the
 * source's full path text inside the found path with destinationDir.
 */
using System.IO;

namespace ElneNia.Utils.Static
{
    public static class DirectoryInfoExtensions
    {
        public static void DeepCopy(this DirectoryInfo directory, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (var dirPath in Directory.GetDirectories(directory.FullName, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(directory.FullName, destinationDir));

            //Copy all the files & Replaces any files with the same name
            foreach (string filePath in Directory.GetFiles(directory.FullName, "*.*",
                SearchOption.AllDirectories))
                File.Copy(filePath, filePath.Replace(directory.FullName, destinationDir),
                    true);
        }
    }
}
