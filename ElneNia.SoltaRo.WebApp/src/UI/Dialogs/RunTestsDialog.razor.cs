/*
 * Lets the user pick folders and jobs from the job database's navigation tree and queue them as QA
 * test runs. On initialization the navigation hierarchy becomes a tree of selectable view models.
 * On OK the license is checked, the dialog closes with a success result, and the selected nodes
 * are resolved to distinct jobs in a background task. Each job becomes runtime jobs wrapped in a
 * job info that carries the dialog's baseline and logging flags, and that job info is placed on
 * the pending job queue.
 */
using Microsoft.AspNetCore.Components;

using MudBlazor;

using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static.LinqExtensions.Net6;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs;

public partial class RunTestsDialog {
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    [Inject]
    private IServerLicenseProvider _serverLicenseProvider { get; set; }

    [Inject]
    private IJobInfoFactory _jobInfoFactory { get; set; }
    [Inject]
    private IPendingJobQueue _pendingJobQueue { get; set; }
    [Inject]
    IUserNotifyService _notificationService { get; set; }
    [Inject]
    IRuntimeJobCreatorFactory _runtimeJobCreatorFactory { get; set; }

    [Inject]
    private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }

    public bool CreateBaseline { get; set; }
    public bool VerboseLogging { get; set; }

    private bool _traceLogging;
    /// <summary>
    /// Trace logging counts only while verbose logging is on, and the getter checks again. For
    /// example, if trace is set while verbose is on and verbose is then turned off, TraceLogging
    /// reads false.
    /// </summary>
    public bool TraceLogging {
        get => _traceLogging && VerboseLogging;
        set => _traceLogging = value && VerboseLogging;
    }

    public List<SelectionViewModel> TreeHierarchy { get; set; } = new List<SelectionViewModel>();

    protected override void OnInitialized() {
        try {
            var rootItems = JobDatabaseServiceRw.GetNavigationHierarchy();
            TreeHierarchy = BuildTreeRecurse(rootItems);

            base.OnInitialized();
        }
        catch (Exception ex) {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Builds the nodes depth-first, passing each new node as the parent of its own children so
    /// every node links back up the tree. Folders get a folder icon and any other item type gets
    /// the memo icon.
    /// </summary>
    private List<SelectionViewModel> BuildTreeRecurse(List<NavigationModelRw> items, SelectionViewModel? parent = null) {
        var retVal = new List<SelectionViewModel>();

        foreach (var item in items) {
            string icon = item.Type == DatabaseModelTypeEnumRw.Folder ? "fa far fa-folder" : "fa far fa-memo";
            var node = new SelectionViewModel(item.Id, item.Name, parent, true, false, item, icon);
            node.Children = BuildTreeRecurse(item.Children, node);
            retVal.Add(node);
        }

        return retVal;
    }

    private void OnCancel() => MudDialog.Cancel();

    private async Task OnOK() {
        try {
            // A denied license throws with the license's warning message, which the catch shows,
            // and the dialog stays open because Close is never reached.
            if (!_serverLicenseProvider.GetLicense().AllowAccess) {
                throw new Exception(_serverLicenseProvider.GetLicense().ValidityWarningMessage);
            }

            // Flatten collects selected nodes at any depth, so a folder and a job inside it can
            // both be selected.
            List<SelectionViewModel> selectedItems = TreeHierarchy.Flatten(x => x.Children).Where(x => x.IsSelected).ToList();
            // The dialog reports success before any job is created. Later failures still reach the
            // catch because the background task is awaited.
            MudDialog.Close(DialogResult.Ok(new CompleteEventArgs() { Success = true }));

            if (selectedItems.Any()) {
                await Task.Run(async () => {
                    var jobsToTest = new List<IProjectModelRw>();
                    foreach (var item in selectedItems) {
                        // Only nodes tagged with a navigation model contribute, and their jobs are
                        // looked up by the node id.
                        if (item.Tag is NavigationModelRw navi) {
                            jobsToTest.AddRange(JobDatabaseServiceRw.GetJobsByIdNameOrPath(item.Id));
                        }
                    }

                    // Overlapping selections, such as a folder plus a job inside it, can return
                    // the same job twice, so duplicates by Id are dropped and each job is queued
                    // once.
                    jobsToTest = jobsToTest.DistinctBy(x => x.Id).ToList();

                    foreach (var jobModel in jobsToTest) {
                        // Jobs are built as QA test runs, so a job's test date stands in for
                        // now and the outputs compare with the baseline.
                        List<RuntimeJobV5>? runtimeJobs = await _runtimeJobCreatorFactory.CreateInstance().CreateRuntimeJobs(jobModel as JobModelRw,  isQATestRun: true) ;

                        var jobInfo = _jobInfoFactory.CreateJobInfo(jobModel.Name, runtimeJobs, InvocationMethodEnum.UserFromDesigner);
                        // Queued jobs run in QA test mode without being held for delivery, and
                        // SourceJobId links the run back to its stored job.
                        jobInfo.HoldForDelivery = false;
                        jobInfo.QATestMode = true;
                        jobInfo.QACreateBaseline = CreateBaseline;
                        jobInfo.TraceLogging = TraceLogging;
                        jobInfo.VerboseLogging = VerboseLogging;
                        jobInfo.SourceJobId = jobModel.Id;

                        _pendingJobQueue.EnqueueJobInfo(jobInfo);
                    }
                });
            }
        }
        catch (Exception ex) {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Payload of the OK result returned when the dialog closes.
    /// </summary>
    public class CompleteEventArgs {
        public bool Success { get; set; }
    }
}
