using System;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution
{
    /// <summary>
    /// Used to schedule removal of a temporary file when a runtime job has completed
    /// </summary>
    public interface ITempFileService : IDisposable
    {
        /// <summary>
        /// An empty extension is the default for the temporary file.
        /// </summary>
        string CreateTempFile(string extension = "");
        /// <summary>
        /// Disposing the service ends the lifetime of the files and folders it created.
        /// </summary>
        string CreateTempFolder();
    }
}
