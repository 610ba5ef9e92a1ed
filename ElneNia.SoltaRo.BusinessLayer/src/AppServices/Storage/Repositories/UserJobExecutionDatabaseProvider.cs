/*
 * Gives a user-scoped entry point to the job history repository. At construction it takes its own
 * new temporary folder from the user's transient storage and passes that folder along on every job
 * execution database lookup. Deletion requests go straight to the repository's preview deletion.
 * Disposing the object deletes that folder and its contents.
 */
using Azure;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.FileServices;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Logging.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
	public class UserJobExecutionDatabaseProvider : IUserJobExecutionDatabaseProvider
	{
		private readonly ILogger _logger;
		private readonly IJobHistoryDatabaseRepositoryService _jobExecutionDatabaseProvider;
		private readonly IDisposableSessionFolder _sessionFolder;

		public UserJobExecutionDatabaseProvider(IJobHistoryDatabaseRepositoryService jobExecutionDatabaseProvider,
			IUserTransientStorageProvider transientStorageProvider,
			ILogger<IUserJobExecutionDatabaseProvider> logger = null)
		{
			_jobExecutionDatabaseProvider = jobExecutionDatabaseProvider;
			_logger = LogUtils.GetLoggerOrDefault(logger);

			// Each provider instance gets a freshly created, uniquely named subfolder, so two
			// instances in one session do not share it.
			_sessionFolder = transientStorageProvider.GetTemporaryFolder();
			// Passing an empty filename returns the folder path itself, used here only for
			// logging.
			ContextualLoggerUtils.LogConstruction(_logger, this, new Dictionary<string, string> { { "SessionFolder", _sessionFolder.GetFullFilePath("") } });
		}

		public IJobExecutionDatabase GetJobExecutionDatabase(string executionId, JobDatabaseStorageType storageType)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "executionId", executionId }, { "storageType", storageType.ToString() } });

			_logger.LogDebug("Get Job Execution Database '{executionId}' from {storageType}", executionId, storageType.ToString());
			// The same session folder goes with every call, and the repository decides how it is
			// used for the given storage type.
			return _jobExecutionDatabaseProvider.GetJobExecutionDatabase(executionId, _sessionFolder, storageType);
		}

		public void DeleteJobExecutionDatabase(string executionId)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "executionId", executionId } });

			_logger.LogDebug("Delete Preview Job Execution Database '{executionId}'", executionId);
			// Calls the repository's preview deletion for this execution id; the session folder is
			// neither passed nor touched.
			_jobExecutionDatabaseProvider.DeletePreviewJobExecutionDatabase(executionId);
		}

		public void Dispose()
		{
			ContextualLoggerUtils.LogDisposal(_logger, this);
			// Deletes only this object's subfolder; the parent session folder belongs to
			// UserTransientStorageProvider and stays in place.
			_sessionFolder?.SafeDispose();
		}
	}
}
