using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

/// <summary>
/// Hands out temporary folders under one base folder of the user's session; disposing the provider
/// deletes them all.
/// </summary>
public interface IUserTransientStorageProvider : ITransientStorageProvider
{
    IDisposableSessionFolder GetTemporaryFolder();
}
