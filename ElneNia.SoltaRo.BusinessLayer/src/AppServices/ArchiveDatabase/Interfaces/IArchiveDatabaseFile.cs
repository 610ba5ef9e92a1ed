/*
 * Base for the archive database readers and writers: a disposable handle that names its database
 * file.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    /// <summary>
    /// Database Interface
    /// </summary>
    public interface IArchiveDatabaseFile : IDisposable
    {
        string DatabaseFile { get; }

    }
}
