/*
 * Wraps a folder path so that disposing the object deletes that folder and all its contents, and
 * builds file paths inside it through GetFullFilePath. The constructor only stores and logs the
 * path; the caller creates the directory first.
 */
using Azure;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model
{
	public class DisposableSessionFolder : IDisposableSessionFolder
	{
		private readonly string _folderName;
		private readonly ILogger _logger;

		public DisposableSessionFolder(string folderName, ILogger logger)
		{
			_folderName = folderName;
			_logger = logger;
			ContextualLoggerUtils.LogConstruction(_logger, this, new Dictionary<string, string> { { "FolderName", _folderName } });
			_logger.LogDebug("Local storage folder '{path}' created", _folderName);
		}

		public string GetFullFilePath(string filename)
		{
			// An empty filename yields the folder path itself.
			return Path.Combine(_folderName, filename);
		}

		public void Dispose()
		{
			ContextualLoggerUtils.LogDisposal(_logger, this);

			try
			{
				// The existence check lets Dispose run again, or after the folder is gone, without
				// throwing.
				if (Directory.Exists(_folderName))
				{
					Directory.Delete(_folderName, true);
				}
				_logger.LogDebug("Local storage folder '{path}' deleted", _folderName);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to delete temporary folder '" + _folderName + "'");
			}
		}
	}
}
