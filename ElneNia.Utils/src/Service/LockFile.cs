using System;
using System.IO;
using System.Threading;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Locks a file for mutual exclusion
    /// </summary>
    public class LockFile : IDisposable
    {
        private readonly string _lockPath;
        private readonly FileStream _lockFile;


        public LockFile(string lockPath)
        {
            _lockPath = lockPath;
            _lockFile = GetFileLock(lockPath);
        }

        private FileStream GetFileLock(string lockPath)
        {
            int maxCounter = 20;
            FileStream fileLockStream = null;
            while (true)
            {
                try
                {
                    Thread.Sleep(20);
                    // FileShare.None refuses any other open (on Linux too, where only None takes an
                    // exclusive lock), so a second LockFile on the same path waits until this one is disposed.
                    fileLockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (Exception ex)
                {
                    maxCounter -= 1;
                    // After 20 failed opens, about half a second apart, throws an exception
                    // wrapping the last error.
                    if (maxCounter <= 0)
                    {
                        throw new Exception("Unable to obtain lock file '" + lockPath + "'", ex);
                    }
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            return fileLockStream;
        }

        /// <summary>
        /// Closing the handle releases the lock; the file stays on disk.
        /// </summary>
        public void Dispose()
        {
            _lockFile.Dispose();
        }
    }
}
