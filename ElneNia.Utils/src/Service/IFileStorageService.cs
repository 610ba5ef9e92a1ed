/*
 * Declares a disposable contract that returns a working-directory string and, given an extension,
 * a temporary-file string.
 */
using System;

namespace ElneNia.Utils.Service
{
    public interface IFileStorageService : IDisposable
    {
        string GetWorkingDirectory();
        string GetTempFile(string extension);
    }
}
