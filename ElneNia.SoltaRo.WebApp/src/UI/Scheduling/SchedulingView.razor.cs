/*
 * Shows the list of schedules in a Telerik tree list with a toolbar, and lets the user add, edit,
 * run, delete and inspect them, all through a hand-written render tree instead of markup.
 * OnParametersSetAsync loads the schedules and a flattened navigation list from the injected
 * services into component state. BuildRenderTree reads that state through BuildToolBar,
 * BuildTreeList and BuildColumns. Grid and toolbar callbacks call the repository, then reload
 * state by calling OnParametersSetAsync again and ask for a re-render. A non-null EditSchedule
 * opens the editor, and cancel or a successful Update sets it back to null.
 */
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.WebApp.Scheduling.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Telerik.Blazor;
using Telerik.Blazor.Components;


namespace ElneNia.SoltaRo.WebApp.UI.Scheduling
{
    /// <summary>
    /// The scheduling view component.
    /// </summary>
    public class SchedulingView : ComponentBase
    {
        /// <summary>
        /// Every node of the navigation hierarchy in one list, filled in OnParametersSetAsync and
        /// passed to each row's GetDescription call in the Description column. It stays null until
        /// OnParametersSetAsync first gets this far without an error.
        /// </summary>
        private List<NavigationModelRw> _allNavItems;
        /// <summary>
        /// Rows for the tree list, sorted by name. It holds a deferred OrderBy query, so the sort
        /// runs again each time it is enumerated: once for TreeListKey and again whenever the grid
        /// reads it.
        /// </summary>
        public IEnumerable<ScheduledItem> ScheduleData { get; set; }

        /// <summary>
        /// Comma-separated Ids of the current rows, used as the tree list's render key. For rows
        /// with Ids a and b it is "a, b". Adding or deleting a schedule changes the key, so Blazor
        /// throws away the old tree list and builds a new one instead of patching it.
        /// </summary>
        public string TreeListKey { get; set; }

        /// <summary>
        /// The schedule shown in the editor. Null hides the editor, and any other value renders
        /// ScheduleEditorView below the grid.
        /// </summary>
        public ScheduledItem EditSchedule { get; set; }

        public bool IsSchedulerEnabled { get; set; }

        [Inject] protected IJSRuntime JSRuntime { get; set; }    
        [Inject] private ITimerTaskService _timerTaskService { get; set; }
        [Inject] private IJobHistoryRepositoryService _jobHistoryRepositoryService { get; set; }

        [Inject] private IDialogService _dialogService { get; set; }
        [Inject] private ISideBarService _sideBarService { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IScheduleRepositoryService _scheduleRepositoryService { get; set; }
        [Inject] private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }

        /// <summary>
        /// Everything is wrapped in the Error component. The sequence numbers given to the builder
        /// are fixed literals that Blazor uses to diff one render against the next, so each must
        /// stay constant and unique within its builder when elements are added or moved.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(2, "div");
                content.AddAttribute(3, "Id", "schedulerview-div-main");
                content.AddAttribute(4, "class", "schedules-container");

                BuildToolBar(content);
                BuildTreeList(content);

                // Cancel only clears EditSchedule and drops the edits. OnUpdate goes through
                // Update, which clears it only after a save succeeds.
                if (EditSchedule != null)
                {
                    content.OpenElement(133, "div");
                    content.OpenComponent<ScheduleEditorView>(134);
                    content.AddAttribute(135, "OnCancel", EventCallback.Factory.Create(this, () => { EditSchedule = null; }));
                    content.AddAttribute(136, "OnUpdate", EventCallback.Factory.Create<ScheduledItem>(this, Update));
                    content.AddAttribute(137, "EditSchedule", EditSchedule);
                    content.CloseComponent();
                    content.CloseElement();
                }

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void BuildToolBar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikToolBar>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(toolBar =>
            {
                toolBar.OpenComponent<ToolBarButton>(7);
                toolBar.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddSchedule));
                toolBar.AddAttribute(9, "Icon", (object)"fa far fa-plus");
                toolBar.AddAttribute(10, "ChildContent", (RenderFragment)(button => button.AddContent(11, "Add Schedule")));
                toolBar.CloseComponent();

                // The scheduler settings are read from the repository on every render, so the
                // Scheduler Disabled label shows the stored setting as of the latest re-render.
                if (!_scheduleRepositoryService.GetSchedulerSettings().Enabled)
                {
                    toolBar.OpenComponent<ToolBarTemplateItem>(12);
                    toolBar.AddAttribute(13, "ChildContent", (RenderFragment)(item =>
                        item.AddMarkupContent(14, "<div class=\"server-time-label\">Scheduler Disabled</div>")));
                    toolBar.CloseComponent();
                }

                toolBar.OpenComponent<ToolBarTemplateItem>(15);
                toolBar.AddAttribute(16, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddMarkupContent(17, "<div class=\"server-time-label\">Server Time: </div>");
                    item.OpenElement(18, "div");
                    item.AddAttribute(19, "class", "server-time-value");
                    // Shows the web server's local time, not the browser's. The format is month
                    // abbreviation, day, year, hours and minutes, an AM/PM designator, then the
                    // literal text GMT and the UTC offset, such as +02:00. The value is computed
                    // at render time, so it changes only when the component re-renders.
                    item.AddContent(20, DateTime.Now.ToLocalTime().ToString("MMM dd, yyyy HH:mm tt \"GMT\"zzz"));
                    item.CloseElement();
                }));
                toolBar.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Binds ScheduleData to the tree list, with rows identified by their Id property, sorting
        /// on one column at a time, and columns declared by BuildColumns.
        /// </summary>
        private void BuildTreeList(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikTreeList<ScheduledItem>>(22);
            builder.SetKey(TreeListKey);
            builder.AddAttribute(23, "Resizable", true);
            builder.AddAttribute(24, "Sortable", true);
            builder.AddAttribute(25, "SortMode", Telerik.Blazor.SortMode.Single);
            builder.AddAttribute(26, "IdField", "Id");
            builder.AddAttribute(27, "Data", ScheduleData);
            builder.AddAttribute(28, "Class", "property-grid-with-header schedule-tree-list");
            builder.AddAttribute(29, "TreeListSettings", (RenderFragment)(settings => { }));
            builder.AddAttribute(30, "TreeListColumns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Declares the columns in display order. Each template gets its row as object and casts it
        /// with as, so a row of any type other than ScheduledItem becomes null and fails inside the
        /// template.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<TreeListColumn>(31);
            columns.AddAttribute(32, "Sortable", true);
            columns.AddAttribute(33, "Editable", false);
            columns.AddAttribute(34, "Title", "Enabled");
            columns.AddAttribute(35, "Field", "Enabled");
            columns.AddAttribute(36, "Width", "75px");
            columns.AddAttribute(37, "Locked", true);
            columns.AddAttribute(38, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(39, "Resizable", false);
            columns.AddAttribute(40, "Template", (RenderFragment<object>)(context => cell =>
            {
                var scheduledJobSetting = context as ScheduledItem;
                cell.OpenElement(41, "div");
                cell.AddAttribute(42, "style", "text-align:center");
                cell.OpenComponent<TelerikCheckBox<bool>>(43);
                // The checkbox is disabled, so it only displays the flag. ValueChanged would
                // change only the in-memory row and would not save it to the repository.
                cell.AddAttribute(44, "Enabled", false);
                cell.AddAttribute(45, "Value", scheduledJobSetting.Enabled);
                cell.AddAttribute(46, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { scheduledJobSetting.Enabled = value; }));
                cell.AddAttribute(47, "ValueExpression", (Expression<Func<bool>>)(() => scheduledJobSetting.Enabled));
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(49);
            columns.AddAttribute(50, "Sortable", true);
            columns.AddAttribute(51, "Editable", false);
            columns.AddAttribute(52, "Title", "Schedule Name");
            columns.AddAttribute(53, "Field", "Name");
            columns.AddAttribute(54, "FieldType", typeof(string));
            columns.AddAttribute(55, "Width", "200px");
            columns.AddAttribute(56, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(57, "Resizable", true);
            columns.AddAttribute(58, "Template", (RenderFragment<object>)(context => cell =>
            {
                var scheduledJobSetting = context as ScheduledItem;
                cell.OpenElement(59, "div");
                cell.AddAttribute(60, "class", "option-label option-link");
                cell.AddAttribute(61, "title", scheduledJobSetting.Name);
                // Clicking the name opens the editor, like the pencil button in the last column.
                cell.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditSchedule(scheduledJobSetting)));
                cell.AddContent(63, scheduledJobSetting.Name);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(65);
            columns.AddAttribute(66, "Editable", false);
            columns.AddAttribute(67, "Title", "Schedule");
            columns.AddAttribute(68, "FieldType", typeof(string));
            columns.AddAttribute(69, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(70, "Resizable", true);
            // Plain text columns share TextTemplate, and the lambda picks the string shown for
            // each row.
            columns.AddAttribute(71, "Template", TextTemplate(item => item.GetFrequencyMessage()));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(76);
            columns.AddAttribute(77, "Editable", false);
            columns.AddAttribute(78, "Title", "Last Run");
            columns.AddAttribute(79, "FieldType", typeof(string));
            columns.AddAttribute(80, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(81, "Resizable", true);
            // When LastActualRunTime is null the ?. gives null and the cell is empty. The format g
            // is the current culture's short date and short time.
            columns.AddAttribute(82, "Template", TextTemplate(item => item.LastActualRunTime?.ToString("g")));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(87);
            columns.AddAttribute(88, "Editable", false);
            columns.AddAttribute(89, "Title", "Next Run");
            columns.AddAttribute(90, "FieldType", typeof(string));
            columns.AddAttribute(91, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(92, "Resizable", true);
            columns.AddAttribute(93, "Template", TextTemplate(item => item.GetNextRunTime()?.ToString("g")));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(98);
            columns.AddAttribute(99, "Editable", false);
            columns.AddAttribute(100, "Title", "Description");
            columns.AddAttribute(101, "FieldType", typeof(string));
            columns.AddAttribute(102, "TextAlign", ColumnTextAlign.Left);
            columns.AddAttribute(103, "Resizable", false);
            columns.AddAttribute(104, "Template", (RenderFragment<object>)(context => cell =>
            {
                var scheduledJobSetting = context as ScheduledItem;
                cell.OpenComponent<TelerikButton>(105);
                cell.AddAttribute(106, "Class", "option");
                cell.AddAttribute(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail(scheduledJobSetting)));
                cell.AddAttribute(108, "FillMode", "link");
                // The description is a link-styled button that opens the schedule's item list in a
                // dialog through ShowDetail.
                cell.AddAttribute(109, "ChildContent", (RenderFragment)(button => button.AddContent(110, scheduledJobSetting.GetDescription(_allNavItems))));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TreeListColumn>(112);
            columns.AddAttribute(113, "Editable", false);
            columns.AddAttribute(114, "Title", "");
            columns.AddAttribute(115, "Locked", true);
            columns.AddAttribute(116, "Resizable", false);
            columns.AddAttribute(117, "Width", "120px;");
            columns.AddAttribute(118, "Template", (RenderFragment<object>)(context => cell =>
            {
                var scheduledJobSetting = context as ScheduledItem;

                cell.OpenComponent<TelerikButton>(119);
                cell.AddAttribute(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditSchedule(scheduledJobSetting)));
                cell.AddAttribute(121, "Icon", (object)"far fa-pencil-alt");
                cell.CloseComponent();

                cell.OpenComponent<TelerikButton>(123);
                cell.AddAttribute(124, "Id", "RunSchedule");
                // Run can be clicked only for enabled schedules, matching the Enabled column.
                cell.AddAttribute(125, "Enabled", scheduledJobSetting.Enabled);
                cell.AddAttribute(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRunSchedule(scheduledJobSetting)));
                cell.AddAttribute(127, "Icon", (object)"far fa-play");
                cell.CloseComponent();

                cell.OpenComponent<TelerikButton>(129);
                cell.AddAttribute(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteSchedule(scheduledJobSetting)));
                cell.AddAttribute(131, "Icon", (object)"far fa-trash-alt");
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }

        /// <summary>
        /// Builds a cell template that puts the string from text in a div. The sequence numbers
        /// start at 0 again because each RenderFragment gets its own builder. A null string renders
        /// as no text.
        /// </summary>
        private static RenderFragment<object> TextTemplate(Func<ScheduledItem, string> text)
        {
            return context => cell =>
            {
                var item = context as ScheduledItem;
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "option");
                cell.AddContent(2, text(item));
                cell.CloseElement();
            };
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Reloads all state from the services. Besides the framework call, the action handlers
        /// call it directly to refresh after a change. If a step throws, the error is shown as a
        /// notification: fields assigned before that step keep their new values and the rest keep
        /// their old ones.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            try
            {
                ScheduleData = _scheduleRepositoryService.GetSchedules().OrderBy(x=>x.Name);
                TreeListKey = ScheduleData.Select(x => x.Id).ToDelimitedList(", ");

                // Flatten with the Children selector turns the hierarchy into a single list.
                _allNavItems = JobDatabaseServiceRw.GetNavigationHierarchy().Flatten(x=>x.Children).ToList();
                await base.OnParametersSetAsync();
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }
        /// <summary>
        /// Opens the editor on a new ScheduledItem that has only Frequency preset. The Id is not
        /// set here, and Update treats an item with a null or empty Id as new.
        /// </summary>
        private Task OnAddSchedule()
        {
            try
            {
                EditSchedule = new ScheduledItem()
                {
                    Frequency = "0 8 * * 1",
                };
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }

            // Nothing is awaited, so the method returns a completed task to fit the EventCallback.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fetches the schedule again by Id instead of editing the grid's row object, so the editor
        /// starts from the repository's stored values.
        /// </summary>
        private void OnEditSchedule(ScheduledItem scheduledJobSetting)
        {
            try
            {
                var item = _scheduleRepositoryService.GetSchedule(scheduledJobSetting.Id);
                EditSchedule = item;
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Collects the history entries that were run by the scheduler for this schedule and shows
        /// them in one alert, one line per entry with the schedule name, creation time and status.
        /// </summary>
        private async Task OnGetHistory(ScheduledItem scheduledJobSetting)
        {
            try
            {
                var historyItems = _jobHistoryRepositoryService.GetHistory(InvocationMethodEnum.Schedule).Where(x => x.ScheduleId == scheduledJobSetting.Id);
                var str = historyItems.Select(x => $"{scheduledJobSetting.Name} {x.Created.ToString()} {x.Status}").ToDelimitedList(Environment.NewLine);
                await _notificationService.ShowAlert("History", str);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(new Exception($"Unable to get the schedule history.", ex));
            }
        }

        private async Task OnRunSchedule(ScheduledItem scheduledJobSetting)
        {
            try
            {
                // Reloads the schedule by Id so the flag is set on the stored version and the save
                // does not write back stale values from the grid row.
                scheduledJobSetting = _scheduleRepositoryService.GetSchedule(scheduledJobSetting.Id);
                scheduledJobSetting.RunNowFlag = true;
                _scheduleRepositoryService.AddUpdateSchedule(scheduledJobSetting);
                // Forces the timer task with this exact name to run now instead of waiting for its
                // next interval. If no task has that name, nothing is forced and only the saved
                // RunNowFlag remains.
                _timerTaskService.TimerTaskItems.FirstOrDefault(x =>x.Name== "OnPremSchedulerHostedService.PollingInterval")?.ForceRun();
                // Reloads and re-renders so the grid shows the updated row before the alert
                // appears. The alert uses the name from the reloaded schedule.
                await this.OnParametersSetAsync();
                await this.InvokeAsync(StateHasChanged);
                await _notificationService.ShowAlert("Run Schedule", "The schedule '" + scheduledJobSetting.Name + "' will run soon.");
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(new Exception($"Unable to run the schedule.", ex));
            }
        }

        private async Task OnDeleteSchedule(ScheduledItem scheduledJobSetting)
        {
            try
            {
                // After the delete the set of Ids changes, so TreeListKey changes and the grid is
                // rebuilt on the next render.
                _scheduleRepositoryService.DeleteSchedule(scheduledJobSetting.Id);
                await OnParametersSetAsync();
                await this.InvokeAsync(StateHasChanged);
            }
            catch(Exception ex)
            {
                _notificationService.ShowError(new Exception($"Unable to delete the schedule.", ex));
            }
        }

        /// <summary>
        /// Callback from ScheduleEditorView. It saves the edited item, then closes the editor and
        /// reloads the grid.
        /// </summary>
        private async Task Update(ScheduledItem updatedItem)
        {
            try
            {
                // The editor is closed only after a successful save; on failure it stays open with
                // the user's changes and the error is shown.
                // A new schedule counts from the time it is saved, as its Next Run shows.
                updatedItem.LastRunTime = string.IsNullOrEmpty(updatedItem.Id) ? DateTimeOffset.Now : _scheduleRepositoryService.GetSchedule(updatedItem.Id).LastRunTime;
                _scheduleRepositoryService.AddUpdateSchedule(updatedItem);
                EditSchedule = null;
                await OnParametersSetAsync();
                await this.InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }

        private async Task ShowDetail(ScheduledItem scheduledJobSetting)
        {
            try
            {
                // The dialog gets the schedule's ItemList under the parameter name ScheduledItems,
                // which must match a parameter name on ScheduledItemsDialog for MudBlazor to
                // assign it.
                var parameters = new DialogParameters {{"ScheduledItems", scheduledJobSetting.ItemList}};

                var bottomSheet = _dialogService.Show<ScheduledItemsDialog>(
                    scheduledJobSetting.Name, parameters, new DialogOptions()
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true,
                    });
                // Waits until the dialog closes, for example by a backdrop click or the Escape
                // key, as set in the options above.
                await bottomSheet.Result;
            }
            catch (Exception ex)
            {
                this._notificationService.ShowError(ex);
            }
        }
    }
}
