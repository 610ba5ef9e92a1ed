/*
 * Sends a job preview's output files through a plugin distributor, either to a test path the user
 * types in or, after confirmation, to the location set in the bound distribution details. Send
 * builds the distributor from the job's distributor metadata, configures it with a clone of the
 * details, then runs distribution on a background task. Completion and errors are reported back on
 * the component's context through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using static ElneNia.Utils.Static.StreamExtensions;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test;

public partial class SharePointPreview
{
	[Parameter] public RuntimeJobHistory PreviewJob { get; set; }
	[Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }
	[Parameter] public DistributionDetails Details { get; set; }

	private async Task Send(bool test)
	{
		// The clone takes the test path override, so the bound Details parameter keeps its
		// original OutputFilePath.
		DistributionDetails details = Details.Clone();
		IDistributor distributor = _pluginServiceProviderHost.CreateDistributor(Details.DistributorId, new PropertyStorage(PreviewJob.JobModelRw.DistributorMetadata));
		// No distributor for this id means nothing is sent and no message is shown.
		if (distributor == null)
		{
			return;
		}

		if (test)
		{
			string res = await _notificationService.ShowPrompt("Test Data", "Enter Test SharePoint Path");
			// A cancelled or blank prompt aborts the send.
			if (string.IsNullOrEmpty(res))
			{
				return;
			}

			details.DistributorFields["OutputFilePath"] = res;
		}
		else
		{
			bool result = await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to distribute these files to their production location?");
			if (!result)
			{
				return;
			}
		}

		// This runs after the override, so in test mode the distributor receives the user's path.
		distributor.LoadFromDistributionDetails(details);
		// Distribution runs off the UI context, so notifications from inside must go through
		// InvokeAsync.
		await Task.Run(async () =>
		{
			try
			{
				using StreamFactory streamFactory = new();
				List<ISendFile> sendFiles = JobExecutionDatabase.GetRuntimeJobOutputFiles(PreviewJob.EntryBasePath);
				await distributor.Distribute(streamFactory, new TempFileService(_userTransientStorageProvider), null, sendFiles, _logger, default);
				// The files' source streams are disposed once Distribute returns.
				sendFiles.ForEach(x => x.SourceStream.SafeDispose());
				await InvokeAsync(async () =>
				{
					await _notificationService.ShowAlert("Information", "Send Complete");
				});
			}
			catch (Exception ex)
			{
				// Any exception from fetching files or distributing is shown to the user.
				await InvokeAsync(() => _notificationService.ShowError(ex));
			}
		});
	}

	[Inject] private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }
	[Inject] private ISettingsRepositoryService _settingsService { get; set; }
	[Inject] private ILogger _logger { get; set; }
	[Inject] private IUserNotifyService _notificationService { get; set; }
	[Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
}
