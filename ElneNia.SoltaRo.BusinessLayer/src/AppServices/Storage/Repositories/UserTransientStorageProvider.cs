/*
 * Owns a per-session base folder in local temp storage, created at construction under
 * User\{SessionId}, and hands out uniquely named subfolders as DisposableSessionFolder objects.
 * Disposing a subfolder deletes just that subfolder. Disposing the provider deletes the base
 * folder together with every subfolder still inside it.
 */
using Azure;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Logging.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
	public class UserTransientStorageProvider : IUserTransientStorageProvider
	{
		private readonly ILogger _logger;
		private readonly string _baseFolder;

		public UserTransientStorageProvider(
			ILocalDiskStorage localDiskStorage,
			IUserSession userSession,
			ILogger<IUserTransientStorageProvider> logger = null)
		{
			_logger = LogUtils.GetLoggerOrDefault(logger);
			_baseFolder = localDiskStorage.GetTempFolder($@"User\{userSession.SessionId}");
			// CreateDirectory does nothing if the folder already exists, so providers for the same
			// session share it, and disposing one deletes it for all of them.
			Directory.CreateDirectory(_baseFolder);
			ContextualLoggerUtils.LogConstruction(_logger, this, new Dictionary<string, string> { { "BaseFolder", _baseFolder } });
			_logger.LogDebug("Local storage folder '{path}' created", _baseFolder);
		}

		public IDisposableSessionFolder GetTemporaryFolder()
		{
			ContextualLoggerUtils.LogCall(_logger, this);

			// The subfolder is created here, because DisposableSessionFolder does not create it.
			var folder = System.IO.Path.Combine(_baseFolder, Utility.CreateId());
			Directory.CreateDirectory(folder);
			return new DisposableSessionFolder(folder, _logger);
		}
		
		public void Dispose()
		{
			ContextualLoggerUtils.LogDisposal(_logger, this, new Dictionary<string, string> { { "baseFolder", _baseFolder } });

			// Errors are caught and dropped without logging, so Dispose does not throw, and the
			// folder may then stay on disk.
			try
			{
				if (Directory.Exists(_baseFolder))
				{
					Directory.Delete(_baseFolder, true);
				}
				_logger.LogDebug("Local storage folder '{path}' deleted", _baseFolder);
			}
			catch (Exception)
			{
			}
		}
	}
}
