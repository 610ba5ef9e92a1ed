/*
 * Disposable provider that hands out disposable temporary session folders.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface ITransientStorageProvider : IDisposable
{
    IDisposableSessionFolder GetTemporaryFolder();
}
