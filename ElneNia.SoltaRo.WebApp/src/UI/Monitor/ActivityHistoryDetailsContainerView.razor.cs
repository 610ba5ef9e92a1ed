/*
 * Code-behind for a Blazor panel that shows one job execution taken from history and offers
 * actions on it. The actions are closing the panel, saving a baseline, viewing the job log,
 * uploading to support, downloading a zipped backup and toggling history preservation.
 * PreviewJobInfo supplies the ExecutionId, SourceJobId and Name that these actions use, and
 * JobExecutionDatabase supplies the log text. Each handler wraps its work in a try block and
 * reports exceptions through the notification service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    public partial class ActivityHistoryDetailsContainerView : ComponentBase
    {
        #region Injections

        [Inject]
        private IDialogService _dialogService { get; set; }

        [Inject]
        private ISupportService _supportService { get; set; }

        [Inject]
        private IBaselineService _baselineService { get; set; }

        [Inject]
        private IJSRuntime JsRuntime { get; set; }

        [Inject]
        private IDebugSettingsService _debugSettings { get; set; }

        [Inject]
        private IUserJobExecutionDatabaseProvider _userJobExecutionDatabaseProvider { get; set; }

        [Inject]
        private IJobHistoryDatabaseRepositoryService _jobExecutionDatabaseProvider { get; set; }

        [Inject]
        private IJobHistoryRepositoryService _jobExecutionHistoryProvider { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        #endregion

        #region Component Parameters

        /// <summary>
        /// KeepHistory checks this for null; the action handlers read its members inside their try
        /// blocks, so any exception there reaches the user as an error notification.
        /// </summary>
        [Parameter]
        public SaveJobInfoEntry PreviewJobInfo { get; set; }

        /// <summary>
        /// Raised by ReturnToHistory so the parent can take this panel away.
        /// </summary>
        [Parameter]
        public EventCallback OnCloseDetails { get; set; }

        /// <summary>
        /// Read only by ShowJobLog, to build the body of the log dialog.
        /// </summary>
        [Parameter]
        public IJobExecutionDatabase JobExecutionDatabase { get; set; }

        #endregion

        #region View Model Properties

        /// <summary>
        /// These flags pick which section is visible; the details section is shown when the
        /// component first renders.
        /// </summary>
        public bool ShowScreenDetails { get; set; } = true;
        public bool ShowScreenTests { get; set; }
        public bool ShowScreenDiagnostics { get; set; }

        #endregion

        #region Enums

        public enum HistoryGridModeEnum
        {
            None,
            History,
            HoldForDelivery
        };

        #endregion

        #region Component Lifecycle

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        #endregion

        #region UI Events

        /// <summary>
        /// The returned task is not awaited, so the method finishes before the parent handles the
        /// callback.
        /// </summary>
        private void ReturnToHistory()
        {
            OnCloseDetails.InvokeAsync();
        }

        private async Task OnSaveBaseline()
        {
            try
            {
                // If the user declines, the method returns and the existing baseline is left
                // unchanged.
                if (!await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to create or replace this baseline, Sam?"))
                {
                    return;
                }

                // The baseline is identified by both the execution id and the source job id.
                _baselineService.CreateOrUpdateBaseline(PreviewJobInfo.ExecutionId, PreviewJobInfo.SourceJobId);
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }

        private async Task ShowJobLog()
        {
            try
            {
                // Awaiting Result keeps this method running until the dialog closes. For a job
                // named Nightly, the dialog title is "Nightly Report" and the filename is
                // "Nightly_log.txt".
                await _dialogService.Show<LogReportDialog>($"{PreviewJobInfo.Name} Report", new DialogParameters() {
                        { "Filename", $"{PreviewJobInfo.Name}_log.txt" },
                        { "Body", JobExecutionDatabase.GetJobLogReport() }
                    },
                    new DialogOptions()
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true,
                    }).Result;
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }

        private async Task SendToSupport()
        {
            try
            {
                if (!await _notificationService.ShowConfirm("Upload Support Files", "Support files will be uploaded to the SoltaRo support system and staff will be notified."))
                {
                    return;
                }

                // The support service returns a response value, which is passed unchanged to the
                // alert.
                var response = await _supportService.SendHistoryToSupport(PreviewJobInfo.ExecutionId);
                await _notificationService.ShowAlert("Upload Response", response);

            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }

        private void DownloadLogs()
        {
            try
            {
                // For ExecutionId 42 the file is "42.zip"; this name also drives the MIME lookup
                // below.
                var exportFileName = $"{PreviewJobInfo.ExecutionId}.zip";
                // Reads the Backup copy of the execution database rather than any other storage
                // type.
                byte[] exportBytes = _jobExecutionDatabaseProvider.GetJobExecutionDatabaseFileAsZip(PreviewJobInfo.ExecutionId, JobDatabaseStorageType.Backup);
                var mimeType = ElneNia.Utils.Static.ContentTypeUtil.Instance.GetMimeType(exportFileName);

                // Uses JS interop to hand the bytes to the browser as a download under the given
                // name and MIME type.
                FileExporter.Save(this.JsRuntime, exportBytes, mimeType, exportFileName);
            }
            catch(Exception exception)
            {
                _notificationService.ShowError(exception);

            }
        }

        /// <summary>
        /// The getter asks the repository on every read, so the value shown follows the stored
        /// flag. With no PreviewJobInfo it reads false, and a write does nothing.
        /// </summary>
        public bool KeepHistory
        {
            get
            {
                if (PreviewJobInfo == null)
                {
                    return false;
                }

                return _jobExecutionHistoryProvider.GetPreserveHistoryFlag(PreviewJobInfo.ExecutionId);
            }
            set
            {
                if (PreviewJobInfo != null)
                {
                    _jobExecutionHistoryProvider.SetPreserveHistoryFlag(PreviewJobInfo.ExecutionId, value);
                }
            }
        }

        #endregion
    }
}
