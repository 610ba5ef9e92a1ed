/*
 * Sends a previewed job's output files through a plugin distributor, either to a test folder the
 * user types in or, after a confirmation, to the location the distribution details already hold.
 * Send builds the distributor from the details' distributor id and the job's stored distributor
 * metadata. It then reads the output files from the execution database and distributes them on a
 * background task. Success or failure is reported through the notification service via
 * InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Test;

public partial class FilePreview
{
    [Parameter]
    public RuntimeJobHistory PreviewJob { get; set; }
    [Parameter]
    public IJobExecutionDatabase JobExecutionDatabase { get; set; }
    [Parameter]
    public DistributionDetails Details { get; set; }

    [Inject] private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }
    [Inject] private ILogger _logger { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject]
    private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

    public bool ShowEmailFullScreen { get; set; }

    private async Task Send(bool test)
    {
        // The test path override below is written to this clone, not to the Details parameter
        // itself.
        var distributionDetails = Details.Clone();
        var distributor = _pluginServiceProviderHost.CreateDistributor(Details.DistributorId, new PropertyStorage(
            PreviewJob.JobModelRw.DistributorMetadata));
        // When no distributor can be created, Send ends silently with no prompt or message.
        if (distributor == null)
        {
            return;
        }


        if (test){
            var pathResult = await _notificationService.ShowPrompt("Test Data", "Enter Test Folder Path");
            // A cancelled or empty entry stops before anything is loaded or sent.
            if (string.IsNullOrEmpty(pathResult))
            {
                return;
            }
            // Only the test branch overrides OutputFilePath; the production branch keeps the value
            // already in the details.
            distributionDetails.DistributorFields["OutputFilePath"] = pathResult;
        }
        else
        {
            var confirmation = await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to distribute these files to their production location?");
            if (!confirmation)
            {
                return;
            }
        }
    
        // Loading happens after the user's choice, so it uses the clone with any test override
        // applied.
        distributor.LoadFromDistributionDetails(distributionDetails);
        // Distribution runs off the component's thread, so each notification is passed back
        // through InvokeAsync.
        await Task.Run(async () =>
        {
            try
            {
                using var streamFactory = new StreamFactory();
                var files = JobExecutionDatabase.GetRuntimeJobOutputFiles(PreviewJob.EntryBasePath);
                await distributor.Distribute(streamFactory,
                    new TempFileService(_userTransientStorageProvider), null, files, _logger, default);
            
                // Reached only when Distribute completes without throwing.
                files.ForEach(x=>x.SourceStream.SafeDispose());
            
                await InvokeAsync(async () =>
                {
                    await _notificationService.ShowAlert("Information","Send Complete");
                });
            }
            catch (Exception ex)
            {
                // Any exception from fetching, distributing or disposing is shown as an error, so
                // the awaited task ends normally.
                await InvokeAsync(() =>
                {
                    _notificationService.ShowError(ex);
                });
            }
           
        });
    }
}
