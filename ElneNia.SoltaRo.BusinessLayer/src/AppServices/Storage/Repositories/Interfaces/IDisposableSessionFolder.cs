/*
 * Disposable folder that maps a filename to a full path inside it.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IDisposableSessionFolder : IDisposable
{
    string GetFullFilePath(string filename);
}
