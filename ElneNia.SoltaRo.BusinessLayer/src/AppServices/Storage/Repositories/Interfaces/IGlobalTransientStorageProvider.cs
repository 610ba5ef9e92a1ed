using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

/// <summary>
/// Hands out temporary folders under one base folder of the tenant; disposing the provider deletes
/// them all.
/// </summary>
public interface IGlobalTransientStorageProvider : ITransientStorageProvider
{
    IDisposableSessionFolder GetTemporaryFolder();
}
