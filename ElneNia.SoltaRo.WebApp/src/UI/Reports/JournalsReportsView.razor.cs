/*
 * Drives a journal reporting screen where the user picks one of three reports and a cube, sets
 * filters, runs the report and exports the result as PDF or Excel. Setting SelectedReportingCubeId
 * queues a reload that loads the cube's dimensions, groups, statuses and users, fetches the user's
 * roles for that cube, and then restores the filter choices cached for it. The cube chosen per
 * report and the filter choices per cube live in one CachedReportUserSelectionState object, which
 * is read from and written to browser local storage under a single key. Running a report builds a
 * list of journal entry filters and queries only when a hash of the cube, filters and sort differs
 * from the last run. It then fills the collection the selected report binds to, and each export
 * works from the source data cached by the last run.
 */
using System.Collections.ObjectModel;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.Journals;
using static ElneNia.SoltaRo.WebApp.UI.Journals.JournalsSummaryView;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using GroupViewModel = ElneNia.SoltaRo.WebApp.UI.Journals.JournalsSummaryView.GroupViewModel;
using StatusViewModel = ElneNia.SoltaRo.WebApp.UI.Journals.JournalsSummaryView.StatusViewModel;
using UserViewModel = ElneNia.SoltaRo.WebApp.UI.Journals.JournalsSummaryView.UserViewModel;

namespace ElneNia.SoltaRo.WebApp.UI.Reports;

public partial class JournalsReportsView
{
    #region Session State

    /// <summary>
    /// Hash of the last query's cube name, filters and sort; LoadJournalEntries compares against it
    /// to skip an identical query, and setting it to an empty string forces the next run to query
    /// again.
    /// </summary>
    private string _screenOptionsHash;

    /// <summary>
    /// Tail of the chain of cube reloads started by OnReportingCubeChanged; each new reload awaits
    /// this one first, so reloads run one after another. It starts completed so the first reload
    /// does not wait.
    /// </summary>
    private Task _cubeReloadTask = Task.CompletedTask;

    /// <summary>
    /// Root object serialized to local storage under SelectionSessionStateKey: the cube last picked
    /// for each report id, and the last filter choices for each cube id.
    /// </summary>
    public class CachedReportUserSelectionState
    {
        /// <summary>
        /// Keyed by report id (SummaryReportId and the others), with the cube id as the value;
        /// written by UpdateSessionStateCube.
        /// </summary>
        public Dictionary<string, string> CachedReportCubeSelections { get; set; } = new();

        /// <summary>
        /// Keyed by cube id; UpdateFilterSelections replaces an entry as a whole rather than
        /// merging into it.
        /// </summary>
        public Dictionary<string, CachedCubeFilterSelectionState> CachedCubeFilterSelections { get; set; } = new();
    }

    /// <summary>
    /// Snapshot of the filter choices for one cube. On restore a value is applied only when it
    /// still matches an option the newly loaded cube offers.
    /// </summary>
    public class CachedCubeFilterSelectionState
    {
        public string EntryNumberFilter { get; set; }

        public string EntryDescriptionFilter { get; set; }

        public string EntryGroupIdFilter { get; set; }

        public string EntryStatusFilter { get; set; }

        public string EntryUserFilter { get; set; }

        /// <summary>
        /// Dimension name to selected member name; dimensions with no selection are stored with a
        /// null or blank value, and such values are skipped on restore.
        /// </summary>
        public Dictionary<string, string> LastFilterDimensionSelections { get; set; } = new();
    }


    /// <summary>
    /// The single local-storage key that holds the whole CachedReportUserSelectionState.
    /// </summary>
    public const string SelectionSessionStateKey = "LastReportsUserSelectionState";

    /// <summary>
    /// These report ids are also the keys of CachedReportCubeSelections and drive every per-report
    /// branch in this class.
    /// </summary>
    public const string SummaryReportId = "summaryReport";

    public const string ByNumberReportId = "byNumberReport";

    public const string ByAccountReportId = "byAccountReport";

    #endregion

    #region Parameters

    [Parameter] public Func<string, Task> GoNavigate { get; set; }

    #endregion

    #region Properties

    /// <summary>
    /// Options shown in the report tree; SelectedReport is the first of the selected tree items.
    /// </summary>
    public List<ReportOptionViewModel> ReportsTreeData { get; set; } =
    [
        new(SummaryReportId, "Journal Summary Report"),
        new(ByNumberReportId, "Journals By Number Report"),
        new(ByAccountReportId, "Journals By Account Report")
    ];

    /// <summary>
    /// Null until the user selects a tree item, which is why most members compare
    /// SelectedReport?.Id against the report id constants.
    /// </summary>
    public ReportOptionViewModel SelectedReport => SelectedTreeItems?.FirstOrDefault();

    public IEnumerable<ReportOptionViewModel> SelectedTreeItems { get; set; }

    /// <summary>
    /// Once true it stays true, because OnParametersSetAsync rechecks the PA and SQL connections
    /// only while it is false.
    /// </summary>
    public bool IsSoltaRoConfigurationValid { get; set; }

    /// <summary>
    /// Rebuilt from the data service each time parameters are set, and on a row click while no cube
    /// is selected.
    /// </summary>
    public List<CubeViewModel> ReportingCubes { get; set; }

    public List<StatusViewModel> JournalStatuses { get; set; }

    public ObservableCollection<GroupViewModel> JournalGroups { get; set; }

    public ObservableCollection<UserViewModel> JournalUsers { get; set; }

    public JournalEntryReportViewModel ActiveJournal { get; set; }

    public string ActiveUserId { get; set; }

    /// <summary>
    /// Filled from the selected cube's app roles by UpdateUserRoles, or reset when there is no cube
    /// or the service returns no roles.
    /// </summary>
    public ActiveUserRolesViewModel ActiveUserRoles { get; set; } = new();
    /// <summary>
    /// Running is enabled once a report and a cube are chosen; filters are optional and only
    /// trigger a confirmation when few are set.
    /// </summary>
    public bool EnableRunReportCommand => ReportSelectionMade && CubeSelectionMade;

    public bool CubeSelectionMade => !string.IsNullOrEmpty(SelectedReportingCubeId);

    /// <summary>
    /// Enumerates FilterDimensions, so it needs a cube to have been loaded by LoadCube first.
    /// </summary>
    public bool RequiredFilterSelectionsMade => FilterDimensions.All(s => !string.IsNullOrEmpty(s.SelectedMember));

    public bool ReportSelectionMade => SelectedReport != null;

    /// <summary>
    /// Set from the selected cube in LoadCube and null until a cube has loaded;
    /// GetActiveFilterCount, ClearAllFilters and LoadJournalEntries rely on a cube having loaded
    /// first.
    /// </summary>
    public List<DimensionFilterViewModel> FilterDimensions { get; set; }

    /// <summary>
    /// Setting this starts a cube reload through OnReportingCubeChanged, even when the value is
    /// unchanged, and that reload also applies the cached filters for the cube.
    /// </summary>
    public string SelectedReportingCubeId
    {
        get => _selectedReportingCubeId;
        set
        {
            _selectedReportingCubeId = value;
            OnReportingCubeChanged();
        }
    }

    private string _selectedReportingCubeId;

    public CubeViewModel SelectedCube { get; set; }

    /// <summary>
    /// Loaded from local storage in OnParametersSetAsync and OnRowClickHandler;
    /// UpdateSessionStateCube and UpdateFilterSelections change it in place and then write the
    /// whole object back.
    /// </summary>
    public CachedReportUserSelectionState ReportsUserSelectionState { get; set; }

    public string SelectedJournalGroupId { get; set; }

    public string JournalEntryFilter { get; set; }

    public string SelectedJournalStatus { get; set; }

    public string SelectedJournalUser { get; set; }

    /// <summary>
    /// LoadJournalEntries reads this with null checks: with no option set, the query sorts by entry
    /// date in descending order.
    /// </summary>
    public SortOptionsViewModel SelectedSortOption { get; set; }

    /// <summary>
    /// Custom .NET numeric format with at least one integer digit, at most three decimals, and
    /// literal spaces between the digit groups.
    /// </summary>
    public string NumericFormat { get; } = @"### ### ### ### ### ##0.###";
    public bool LoadingIsVisible { get; set; }

    /// <summary>
    /// The by-account report does not offer the author filter. This reads SelectedReport.Id
    /// directly, so it needs a report to be selected.
    /// </summary>
    public bool SupportsUserFilter => SelectedReport.Id != ByAccountReportId;
    #endregion

    #region Lifecycle
    /// <summary>
    /// On each parameter set this validates the configuration once, reloads the cube list, reads
    /// the cached selections and then picks the cube cached for the selected report. The loading
    /// flag is cleared in the finally block before the cube is assigned, and assigning the cube
    /// starts a new loading phase of its own.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await Console.Out.WriteLineAsync("JournalsReportsView OnParametersSetAsync");
        ActiveUserId = _soltaRoDataService.GetActiveUserId();

        // Stays empty unless a cube id was cached for the selected report.
        var selectedJournalCubeId = string.Empty;

        LoadingIsVisible = true;

        try
        {
            if (!IsSoltaRoConfigurationValid)
            {
                IsSoltaRoConfigurationValid =
                    _soltaRoDataService.IsPAConnectionValid() && _soltaRoDataService.IsSqlConnectionValid();
            }

            // A return from inside the try block still runs the finally block, but it also skips
            // the cube assignment and the base call that follow it.
            if (!IsSoltaRoConfigurationValid || SelectedReport == null)
            {
                // nothing to do if there's no configuration setup
                return;
            }

            // The cube query runs on a thread-pool thread through Task.Run; the list is assigned
            // there and read only after the await.
            await Task.Run(() =>
            {
                var journalCubes = _soltaRoDataService.GetSoltaRoCubes();
                ReportingCubes = journalCubes.Values.Select(rc => new CubeViewModel(rc, _soltaRoDataService)).ToList();
            });

            // GetLastCachedSelectionState returns a fresh empty state when nothing is stored or
            // the read throws.
            ReportsUserSelectionState = await GetLastCachedSelectionState();

            // The null-conditional chain with ?? false treats a missing state or a missing
            // dictionary the same as having no cached cube.
            if (ReportsUserSelectionState?.CachedReportCubeSelections?.TryGetValue(SelectedReport.Id,
                    out var cachedReportCubeId) ?? false)
            {
                selectedJournalCubeId = cachedReportCubeId;
            }
        }
        finally
        {
            LoadingIsVisible = false;
        }

        if (IsSoltaRoConfigurationValid)
        {
            // This is the cube cached for the selected report, or an empty string when none is
            // cached, and it triggers OnReportingCubeChanged.
            SelectedReportingCubeId = selectedJournalCubeId;
        }

        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Runs when a report row in the tree is clicked. It reloads the cube list only if no cube is
    /// selected yet and rereads the cached selections, and in every case it drops the previous
    /// report output and marks the report as not run.
    /// </summary>
    private async Task OnRowClickHandler(TreeListRowClickEventArgs args)
    {
        if (args.Item != null)
        {
            if (!CubeSelectionMade)
            {
                await Task.Run(() =>
                {
                    var journalCubes = _soltaRoDataService.GetSoltaRoCubes();
                    ReportingCubes = journalCubes.Values.Select(rc => new CubeViewModel(rc, _soltaRoDataService)).ToList();
                });
            }

            ReportsUserSelectionState = await GetLastCachedSelectionState();
        }

        // This runs even when the click carries no item, so any click clears the shown results.
        ClearCachedReportData();
        SelectedReportExecuted = false;
    }

    #endregion

    #region Events
    /// <summary>
    /// Fire-and-forget: the setter cannot await, so the work runs on the renderer's context and is
    /// not awaited. Each reload waits for the previous one to finish.
    /// </summary>
    private void OnReportingCubeChanged()
    {
        // Set before queuing so the loading indicator shows while an earlier reload is still
        // running; the queued work sets it again after its wait because that earlier reload clears
        // it in its finally block.
        LoadingIsVisible = true;

        // Captured before the field is replaced, and the new work awaits this captured task, which
        // forms a chain where a cube change made during a reload runs only after that reload ends.
        var previousReload = _cubeReloadTask;
        _cubeReloadTask = InvokeAsync(async () =>
        {
            try
            {
                await previousReload;
                LoadingIsVisible = true;
                await InvokeAsync(StateHasChanged);

                // Clear previously selected cube data
                SelectedCube = null;

                // force re-load new data
                _screenOptionsHash = string.Empty;

                // Reads the cube id when the work runs, not when it was queued, so it uses the
                // latest value; if no cube matches, SelectedCube stays null and all the loading
                // below is skipped.
                SelectedCube = ReportingCubes.FirstOrDefault(x => x.Id == SelectedReportingCubeId);

                if (SelectedCube != null)
                {
                    // LoadCube must run before the restore, because the cached values are checked
                    // against the FilterDimensions, JournalGroups, JournalStatuses and
                    // JournalUsers that it sets.
                    LoadCube();

                    await UpdateUserRoles();

                    // Restores only when choices were cached for this exact cube id; a cube seen
                    // for the first time keeps the lists as LoadCube left them.
                    if (ReportsUserSelectionState?.CachedCubeFilterSelections?.TryGetValue(SelectedReportingCubeId,
                            out CachedCubeFilterSelectionState foundCachedData) ?? false)
                    {
                        foreach (var filterDimensionSelection in foundCachedData.LastFilterDimensionSelections)
                        {
                            var foundFilterDimensionMatchingCachedSelection = FilterDimensions?.FirstOrDefault(x => x.Name == filterDimensionSelection.Key);

                            if (foundFilterDimensionMatchingCachedSelection != null)
                            {
                                // Blank cached values are skipped, so a dimension with no saved
                                // member keeps whatever SelectedMember its view model already
                                // holds.
                                if (!string.IsNullOrWhiteSpace(filterDimensionSelection.Value))
                                {
                                    // Matching against member names ignores case, so a cached
                                    // 'north' is restored when the cube has a member 'North'; the
                                    // cached spelling is what gets assigned.
                                    var memberMatchesFilterDimensionSelection = foundFilterDimensionMatchingCachedSelection.Members.Any(m => string.Equals(filterDimensionSelection.Value, m.Name, StringComparison.InvariantCultureIgnoreCase));

                                    if (memberMatchesFilterDimensionSelection)
                                    {
                                        foundFilterDimensionMatchingCachedSelection.SelectedMember =
                                            filterDimensionSelection.Value;
                                    }
                                }
                            }
                        }

                        // The entry number has no list of options to check against, so any
                        // non-blank cached text is restored, while a blank cached value leaves the
                        // current text in place.
                        if (!string.IsNullOrWhiteSpace(foundCachedData.EntryNumberFilter))
                        {
                            JournalEntryFilter = foundCachedData.EntryNumberFilter;
                        }

                        // Group, status and user ids are compared exactly and restored only when
                        // the id still exists in the freshly loaded list.
                        if (!string.IsNullOrWhiteSpace(foundCachedData.EntryGroupIdFilter) &&
                            JournalGroups.Any(x => string.Equals(x.Id, foundCachedData.EntryGroupIdFilter)))
                        {
                            SelectedJournalGroupId = foundCachedData.EntryGroupIdFilter;
                        }

                        if (!string.IsNullOrWhiteSpace(foundCachedData.EntryStatusFilter) &&
                            JournalStatuses.Any(x => string.Equals(x.Id, foundCachedData.EntryStatusFilter)))
                        {
                            SelectedJournalStatus = foundCachedData.EntryStatusFilter;
                        }

                        if (!string.IsNullOrWhiteSpace(foundCachedData.EntryUserFilter) &&
                            JournalUsers.Any(x => string.Equals(x.Id, foundCachedData.EntryUserFilter)))
                        {
                            SelectedJournalUser = foundCachedData.EntryUserFilter;
                        }
                    }

                    // Records this cube as the choice for the selected report; this happens after
                    // the restore and only when a cube was found.
                    await UpdateSessionStateCube(SelectedCube.Id);
                }
            }
            catch (Exception ex)
            {
                // A failure drops the selected cube and reports the error. Because the exception
                // is caught here, this task completes normally and the next reload's await on it
                // does not throw.
                SelectedCube = null;

                LoadingIsVisible = false;
                await InvokeAsync(() => { _notificationService.ShowError(ex); });
            }
            finally
            {
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    /// <summary>
    /// Counts one for each non-blank entry number, group, status and user filter (the user filter
    /// counts only when the report supports it), plus one for each dimension with a selected
    /// member. For example, an entry number and two dimension members give 3.
    /// </summary>
    private int GetActiveFilterCount()
    {
        var result = 0;

        if (!string.IsNullOrWhiteSpace(JournalEntryFilter))
        {
            result++;
        }

        if (!string.IsNullOrWhiteSpace(SelectedJournalGroupId))
        {
            result++;
        }

        if (!string.IsNullOrWhiteSpace(SelectedJournalStatus))
        {
            result++;
        }

        if (SupportsUserFilter &&
            !string.IsNullOrWhiteSpace(SelectedJournalUser))
        {
            result++;
        }

        result += FilterDimensions.Count(f => !string.IsNullOrWhiteSpace(f.SelectedMember));

        return result;
    }

    /// <summary>
    /// Blanks every filter and saves the cleared snapshot for the cube; UpdateFilterSelections also
    /// marks the report as not run.
    /// </summary>
    private async Task ClearAllFilters()
    {
        JournalEntryFilter = string.Empty;
        SelectedJournalGroupId = string.Empty;
        SelectedJournalStatus = string.Empty;
        SelectedJournalUser = string.Empty;

        FilterDimensions.ForEach(f => f.SelectedMember = string.Empty);

        await UpdateFilterSelections(SelectedReportingCubeId, FilterDimensions);
    }

    /// <summary>
    /// Called when a filter changes: it saves the current choices for the cube, which also marks
    /// the shown results as stale, and then rerenders.
    /// </summary>
    private async Task FilterOnChangeHandler()
    {
        await UpdateFilterSelections(SelectedReportingCubeId, FilterDimensions);
        await InvokeAsync(StateHasChanged);
    }

    public void OnStateChangedHandler(TreeListStateEventArgs<ElneNia.SoltaRo.WebApp.UI.Eliminations.ViewModel.IntercompanyBalanceItemViewModel> args)
    {
        LoadingIsVisible = true;
        Task.Run(async () =>
        {
            try
            {
                switch (args.PropertyName)
                {
                    case "SortDescriptors":
                        break;
                }
            }
            catch (Exception ex)
            {
                await InvokeAsync(() => { _notificationService.ShowError(ex); });
            }
            finally
            {
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    #endregion

    #region Methods

    /// <summary>
    /// Fills the filter option lists from SelectedCube. The status list is a fixed set of three
    /// names, and users come from the data service rather than from the cube.
    /// </summary>
    private void LoadCube()
    {
        // cube has been changed to the selected cube
        if (SelectedCube == null)
        {
            return;
        }

        FilterDimensions = SelectedCube.FilterDimensions;

        // The cube's groups are copied into a new collection each time a cube loads.
        JournalGroups = new ObservableCollection<GroupViewModel>(SelectedCube.Groups.ToList());
        // A group belongs to its cube: the cube's own cached choice is restored after this.
        SelectedJournalGroupId = null;

        // The selected status id is sent unchanged as the status filter parameter in
        // LoadJournalEntries.
        JournalStatuses = [
            new StatusViewModel("Approved"),
            new StatusViewModel("Posted"),
            new StatusViewModel("Saved")
        ];

        // Every user the data service returns is offered, whatever cube is selected.
        var users = _soltaRoDataService.GetAllSoltaRoUsers();

        JournalUsers = new ObservableCollection<UserViewModel>(users.Select(user => new UserViewModel(user)).ToList());
    }

    /// <summary>
    /// Copies a grid sort descriptor into SelectedSortOption, which must already exist. A null
    /// descriptor leaves the column null and ascending false, which LoadJournalEntries treats as a
    /// date sort in descending order.
    /// </summary>
    private void UpdateSortFromSortDescriptor(SortDescriptor sortDescriptor)
    {
        SelectedSortOption.ColumnName = sortDescriptor?.Member;
        SelectedSortOption.Ascending = sortDescriptor?.SortDirection == ListSortDirection.Ascending;
    }

    /// <summary>
    /// Loads the active user's roles for the selected cube by its name; with no cube, or when the
    /// service returns null, the roles are reset instead.
    /// </summary>
    private async Task UpdateUserRoles()
    {
        if (SelectedCube == null)
        {
            ActiveUserRoles.Reset();
            return;
        }
        var activeUserRoles = await _soltaRoDataService.GetCubeAppRoles(SelectedCube.Name);

        if (activeUserRoles == null)
        {
            ActiveUserRoles.Reset();
        }
        else
        {
            ActiveUserRoles.FromUserAppRoles(activeUserRoles);
        }
    }

    /// <summary>
    /// Does nothing without a report id or a cube id; otherwise it overwrites that report's cube
    /// entry and writes the whole state to storage. It needs ReportsUserSelectionState to be loaded
    /// already.
    /// </summary>
    public async Task UpdateSessionStateCube(string cubeId)
    {
        if (string.IsNullOrWhiteSpace(SelectedReport?.Id) || string.IsNullOrWhiteSpace(cubeId))
        {
            return;
        }

        ReportsUserSelectionState.CachedReportCubeSelections[SelectedReport.Id] = cubeId;

        await SetLastSessionSelectionState();
    }

    /// <summary>
    /// Builds a new snapshot from the current view fields and the dimensions passed in. It clears
    /// SelectedReportExecuted before the early return, so any filter change marks the results stale
    /// even when there is no cube.
    /// </summary>
    public async Task UpdateFilterSelections(string cubeId, List<DimensionFilterViewModel> filterDimensions)
    {
        SelectedReportExecuted = false;

        if (string.IsNullOrWhiteSpace(SelectedReport?.Id) || string.IsNullOrWhiteSpace(cubeId))
        {
            return;
        }

        var cachedFilterSelections = new CachedCubeFilterSelectionState
        {
            EntryNumberFilter = JournalEntryFilter,
            EntryDescriptionFilter = string.Empty,
            EntryGroupIdFilter = SelectedJournalGroupId,
            EntryStatusFilter = SelectedJournalStatus,
            EntryUserFilter = SelectedJournalUser
        };

        foreach (var filterDimension in filterDimensions)
        {
            // Assigning through the indexer means a repeated dimension name keeps the last value
            // instead of throwing.
            cachedFilterSelections.LastFilterDimensionSelections[filterDimension.Name] = filterDimension.SelectedMember;
        }

        // Replaces the cube's previous snapshot as a whole; the other cubes' entries are left
        // untouched.
        ReportsUserSelectionState.CachedCubeFilterSelections[cubeId] = cachedFilterSelections;

        await SetLastSessionSelectionState();
    }

    /// <summary>
    /// Any storage or deserialization error is swallowed here and treated the same as having no
    /// saved state.
    /// </summary>
    private async Task<CachedReportUserSelectionState> GetLastCachedSelectionState()
    {
        try
        {
            var doesCachedSelectionExist = await _localStorage.ContainKeyAsync(SelectionSessionStateKey);

            if (doesCachedSelectionExist)
            {
                return await _localStorage.GetItemAsync<CachedReportUserSelectionState>(SelectionSessionStateKey);
            }
        }
        catch
        {
            // NOP
        }

        return new CachedReportUserSelectionState();
    }

    /// <summary>
    /// Write errors are ignored, so the in-memory state keeps the choices for this session even
    /// when storage fails.
    /// </summary>
    private async Task SetLastSessionSelectionState()
    {
        try
        {
            await _localStorage.SetItemAsync(SelectionSessionStateKey, ReportsUserSelectionState);
        }
        catch
        {
            // NOP
        }
    }

    public List<ElneNia.SoltaRo.Framework.Data.Journals.JournalEntryDescriptorDto> CachedSourceEntryDescriptors { get; set; }

    public ObservableCollection<JournalEntryDescriptorItemViewModel> SummaryReportDescriptors { get; set; }

    /// <summary>
    /// Asks for confirmation when there is no entry number filter and fewer than two filters are
    /// active. For example, one dimension with no entry number gives a count of 1 and the user is
    /// asked, while two dimensions give 2 and the report runs directly.
    /// </summary>
    private async Task GetJournalSummaryReportData()
    {
        var noFilterSelections = string.IsNullOrWhiteSpace(JournalEntryFilter) && ActiveFilterCount < 2;
        var proceedToRun = true;

        if (noFilterSelections)
        {
            proceedToRun = await _notificationService.ShowConfirm($"Run Summary Report", "You have not selected many filters for this report, which may return a large number of entries. Are you sure you want to proceed?");
        }

        if (!proceedToRun)
        {
            return;
        }

        LoadingIsVisible = true;

        // StateHasChanged followed by a one-millisecond delay yields control so the loading
        // indicator renders before the query starts.
        StateHasChanged();
        await Task.Delay(1);

        // ClearCachedReportData also empties _screenOptionsHash, so the hash check in
        // LoadJournalEntries cannot skip this run.
        ClearCachedReportData();

        try
        {
            await LoadJournalEntries();
            // Set only when loading finished without throwing.
            SelectedReportExecuted = true;
        }
        catch (Exception ex)
        {
            LoadingIsVisible = false;
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Exports the descriptors from the last summary run, so it needs SelectedCube and
    /// CachedSourceEntryDescriptors from that run. The confirmation comes before the loading flag,
    /// so cancelling goes straight to the finally block.
    /// </summary>
    private async Task ExportBySummaryDescriptors(JournalExportFormat format)
    {
        try
        {
            const string reportName = "Journal Summary Report";

            var proceedToExport = await _notificationService.ShowConfirm($"Export Report as {format.ToString()}", $"Are you sure you want to export these by journal summaries to {format.ToString()}?");

            if (proceedToExport)
            {
                LoadingIsVisible = true;

                StateHasChanged();
                await Task.Delay(1);

                var options = new JournalExportOptions
                {
                    Format = format,
                    MultiplePerPageOrSheet = false
                };


                // The stream's bytes are passed to FileExporter.Save through the JS runtime,
                // together with a MIME type and a file name.
                var exportStream = _journalExportService.JournalSummaryExportToFile(SelectedCube.Name, CachedSourceEntryDescriptors, options);
                var exportStreamData = exportStream.ToArray();

                // Any format other than Pdf falls through to the Excel branch and is saved as
                // .xlsx.
                switch (format)
                {
                    case JournalExportFormat.Pdf:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/pdf", TokenizeFileName($"{reportName}.pdf"));
                            break;
                        }
                    case JournalExportFormat.Excel:
                    default:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", TokenizeFileName($"{reportName}.xlsx"));
                            break;
                        }
                }

            }
        }
        catch (Exception ex)
        {
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }


    public ObservableCollection<JournalEntryReportViewModel> ByNumberReportEntries { get; set; }

    /// <summary>
    /// Uses the same confirmation rule as the summary report: no entry number and fewer than two
    /// active filters.
    /// </summary>
    private async Task GetJournalByNumberReportData()
    {
        var noFilterSelections = string.IsNullOrWhiteSpace(JournalEntryFilter) && ActiveFilterCount < 2;
        var proceedToRun = true;

        if (noFilterSelections)
        {
            proceedToRun = await _notificationService.ShowConfirm($"Run Journal by Number Report", "You have not selected many filters for this report, which may return a large number of entries and take a long time to process. Are you sure you want to proceed?");
        }

        if (!proceedToRun)
        {
            return;
        }

        LoadingIsVisible = true;

        StateHasChanged();
        await Task.Delay(1);

        ClearCachedReportData();

        try
        {
            await LoadJournalEntries();
            SelectedReportExecuted = true;
        }
        catch (Exception ex)
        {
            LoadingIsVisible = false;
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Exports only the valid entries from the last run, which matches what the by-number grid
    /// shows; multiPerSheet is passed through as MultiplePerPageOrSheet.
    /// </summary>
    private async Task ExportByNumberEntries(JournalExportFormat format, bool multiPerSheet)
    {
        try
        {
            const string reportName = "Journals By Number Report";

            var proceedToExport = await _notificationService.ShowConfirm($"Export Report as {format.ToString()}", $"Are you sure you want to export these entries to {format.ToString()}?");

            if (proceedToExport)
            {
                LoadingIsVisible = true;

                StateHasChanged();
                await Task.Delay(1);

                var options = new JournalExportOptions
                {
                    Format = format,
                    MultiplePerPageOrSheet = multiPerSheet
                };


                // Uses the cached full entries rather than the grid's view models, so it needs a
                // completed by-number run.
                var entriesSelectedForExport = CachedSourceJournalEntries.Where(e => e.IsInvalid == false).ToList();

                var exportStream = _journalExportService.JournalExportToFile(entriesSelectedForExport, options);
                var exportStreamData = exportStream.ToArray();

                switch (format)
                {
                    case JournalExportFormat.Pdf:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/pdf", TokenizeFileName($"{reportName}.pdf"));
                            break;
                        }
                    case JournalExportFormat.Excel:
                    default:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", TokenizeFileName($"{reportName}.xlsx"));
                            break;
                        }
                }

            }
        }
        catch (Exception ex)
        {
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }


    public JournalEntryByAccountReportViewModel CachedSourceByAccountModel { get; set; }
    public ObservableCollection<JournalEntryByAccountReportItemViewModel> ByAccountReportEntrySummaries { get; set; }

    /// <summary>
    /// Uses the same confirmation rule and run steps as the other two reports; LoadJournalEntries
    /// builds the by-account model.
    /// </summary>
    private async Task GetJournalByAccountReportData()
    {

        var noFilterSelections = string.IsNullOrWhiteSpace(JournalEntryFilter) && ActiveFilterCount < 2;
        var proceedToRun = true;
        if (noFilterSelections)
        {
            proceedToRun = await _notificationService.ShowConfirm($"Run Journal by Account Report", "You have not selected many filters for this report, which may return a large number of entries and take a long time to process. Are you sure you want to proceed?");
        }

        if (!proceedToRun)
        {
            return;
        }

        LoadingIsVisible = true;

        StateHasChanged();
        await Task.Delay(1);

        ClearCachedReportData();

        try
        {
            await LoadJournalEntries();
            SelectedReportExecuted = true;
        }
        catch (Exception ex)
        {
            LoadingIsVisible = false;
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Exports the account activity summaries taken from the aggregate model that
    /// LoadJournalEntries built for this report.
    /// </summary>
    private async Task ExportByAccountSummaries(JournalExportFormat format, bool multiPerSheet)
    {
        try
        {
            const string reportName = "Journals By Account Report";

            var proceedToExport = await _notificationService.ShowConfirm($"Export Report as {format.ToString()}", $"Are you sure you want to export these by account summaries to {format.ToString()}?");

            if (proceedToExport)
            {
                LoadingIsVisible = true;

                StateHasChanged();
                await Task.Delay(1);

                var options = new JournalExportOptions
                {
                    Format = format,
                    MultiplePerPageOrSheet = multiPerSheet
                };

                var exportStream = _journalExportService.JournalAccountActivityExportToFile(CachedSourceByAccountModel.GetAccountActivitySummaries(), options);
                var exportStreamData = exportStream.ToArray();

                switch (format)
                {
                    case JournalExportFormat.Pdf:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/pdf", TokenizeFileName($"{reportName}.pdf"));
                            break;
                        }
                    case JournalExportFormat.Excel:
                    default:
                        {
                            FileExporter.Save(JsRuntime, exportStreamData, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", TokenizeFileName($"{reportName}.xlsx"));
                            break;
                        }
                }

            }
        }
        catch (Exception ex)
        {
            await InvokeAsync(() => { _notificationService.ShowError(ex); });
        }
        finally
        {
            LoadingIsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

    }


    /// <summary>
    /// The full GetJournals result for the by-number and by-account reports, invalid entries
    /// included; the grids and the exports filter out the invalid ones.
    /// </summary>
    public List<ElneNia.SoltaRo.Framework.Data.Journals.JournalEntryDto> CachedSourceJournalEntries { get; set; }

    #region Helpers

    /// <summary>
    /// Drops every report output and the open journal, and also blanks the query hash so the next
    /// LoadJournalEntries always queries.
    /// </summary>
    private void ClearCachedReportData()
    {
        SummaryReportDescriptors = null;
        CachedSourceEntryDescriptors = null;
        CachedSourceJournalEntries = null;
        ByAccountReportEntrySummaries = null;
        ByNumberReportEntries = null;
        CachedSourceByAccountModel = null;
        ActiveJournal = null;
        _screenOptionsHash = string.Empty;
    }


    /// <summary>
    /// Opens one entry into ActiveJournal on a background task, and the method returns without
    /// awaiting that task. An invalid entry raises EntryInvalidException, which goes to the
    /// notification service and leaves ActiveJournal as it was; a null descriptor clears
    /// ActiveJournal.
    /// </summary>
    private async Task ShowJournal(JournalEntryDescriptorItemViewModel descriptor)
    {
        LoadingIsVisible = true;

        Task.Run(async () =>
        {
            try
            {
                if (descriptor != null)
                {
                    var entry = await _soltaRoDataService.GetEntry(SelectedCube.Name, descriptor.EntryNumber);

                    if (entry.IsInvalid)
                        throw new EntryInvalidException($"The entry '{entry.Descriptor.EntryNumber}' could not be opened because it is invalid or you don't have access to one or more referenced items:\n {entry.IsInvalidReason}.");

                    ActiveJournal = new JournalEntryReportViewModel(SelectedCube, entry);
                }
                else
                {
                    ActiveJournal = null;
                }
            }
            catch (Exception ex)
            {
                await InvokeAsync(() => { _notificationService.ShowError(ex); });
            }
            finally
            {
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }

        });

    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', and returns null or
    /// empty names unchanged. For example, on Windows 'A:B.pdf' becomes 'A_B.pdf'.
    /// </summary>
    private string TokenizeFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return fileName;

        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Builds the filters from the view state, hashes them together with the cube name and sort,
    /// and queries only when that hash differs from the last one or forceRefresh is set.
    /// Descriptors are fetched on every query, and the by-number and by-account reports then also
    /// fetch full entries with the same filters and sort.
    /// </summary>
    private async Task LoadJournalEntries(bool forceRefresh = false)
    {
        if (SelectedCube == null || SelectedReport == null)
        {
            return;
        }

        // build the filter list based on user filter selections
        var journalEntryFilters = FilterDimensions.Where(x => !string.IsNullOrEmpty(x.SelectedMember)).Select(x => new DimensionMemberFilter { FilterOnObject = x.Name, FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = x.SelectedMember }).Cast<IJournalEntryFilter>().ToList();

        if (!string.IsNullOrEmpty(JournalEntryFilter))
        {
            // The entry number text is sent with the Contains option rather than Equal.
            journalEntryFilters.Add(new EntryNumberFilter
            {
                FilterOption = JournalEntryFilterOption.Contains,
                FilterParameter1 = JournalEntryFilter
            });
        }

        // The by-account report always filters on the 'Posted' status and ignores
        // SelectedJournalStatus. When no status is chosen, the other reports exclude Deleted and
        // Invalid entries instead.
        if (SelectedReport.Id == ByAccountReportId)
        {
            journalEntryFilters.Add(new EntryStatusFilter
            {
                FilterOption = JournalEntryFilterOption.Equal,
                FilterParameter1 = "Posted"
            });
        }
        else if (!string.IsNullOrEmpty(SelectedJournalStatus))
        {
            journalEntryFilters.Add(new EntryStatusFilter
            {
                FilterOption = JournalEntryFilterOption.Equal,
                FilterParameter1 = SelectedJournalStatus
            });
        }
        else
        {
            journalEntryFilters.Add(GetExcludeStatusFilterForDescriptorsQuery(JournalEntryStatus.Deleted));
            journalEntryFilters.Add(GetExcludeStatusFilterForDescriptorsQuery(JournalEntryStatus.Invalid));
        }

        // The group filter looks up the selected id and sends that group's Name as its parameter.
        if (!string.IsNullOrEmpty(SelectedJournalGroupId))
        {
            journalEntryFilters.Add(new GroupFilter
            {
                FilterOption = JournalEntryFilterOption.Equal,
                FilterParameter1 = JournalGroups.Where(x => x.Id == SelectedJournalGroupId).FirstOrDefault()?.Name
            });
        }

        // The author filter sends the Name of the selected user, and only for reports that support
        // the user filter.
        if (SupportsUserFilter && !string.IsNullOrEmpty(SelectedJournalUser))
        {
            journalEntryFilters.Add(new AuthorIdFilter
            {
                FilterOption = JournalEntryFilterOption.Equal,
                FilterParameter1 = JournalUsers.Where(x => x.Id == SelectedJournalUser).FirstOrDefault()?.Name
            });
        }

        // Only the EntryNumber column sorts by number, and any other or missing column sorts by
        // entry date; with no sort option the order is descending.
        var sortOption = new JournalEntrySortOption
        {
            SortType = SelectedSortOption?.ColumnName?.Equals(nameof(JournalEntryDescriptorDto.EntryNumber)) == true ? JournalEntrySortType.EntryNumberSort : JournalEntrySortType.EntryDateSort,
            SortAscending = SelectedSortOption?.Ascending ?? false
        };

        var screenOptions = new
        {
            CubeName = SelectedCube.Name,
            Filters = journalEntryFilters,
            SortOption = sortOption
        };

        // Filters are always added in the same order, so identical choices serialize to identical
        // JSON and produce the same hash.
        var screenOptionsHash = Newtonsoft.Json.JsonConvert.SerializeObject(screenOptions).Hash();

        // When the options are unchanged, the current outputs stay in place and no query is made.
        if (!forceRefresh && screenOptionsHash == _screenOptionsHash)
        {
            return;
        }

        _screenOptionsHash = screenOptionsHash;

        var result = await _soltaRoDataService.GetJournalDescriptors(SelectedCube.Name, journalEntryFilters,
            sortOption);

        // The summary report keeps both the raw descriptors, which its export uses, and view
        // models for its grid.
        if (SelectedReport.Id == SummaryReportId)
        {
            SummaryReportDescriptors =
                new ObservableCollection<JournalEntryDescriptorItemViewModel>(result.Select(x =>
                    new JournalEntryDescriptorItemViewModel(SelectedCube.Name, x)));

            CachedSourceEntryDescriptors = result;
        }

        if (SelectedReport.Id == ByNumberReportId || SelectedReport.Id == ByAccountReportId)
        {
            var metadataOptions = new JournalEntryPrepareOptions
            {
                PrepareForReturn = true,
                ValidateMembersAgainstSubset = true,
                IncludeAttributesInValidatedMembers = true,
                PrepareForUnpost = false
            };

            // The by-number and by-account reports make this second query, using the same filters
            // and sort as the descriptor query above.
            CachedSourceJournalEntries =
                await _soltaRoDataService.GetJournals(SelectedCube.Name, journalEntryFilters, sortOption, metadataOptions);

            if (SelectedReport.Id == ByNumberReportId)
            {
                // The by-number grid holds one view model for each valid entry.
                ByNumberReportEntries = new ObservableCollection<JournalEntryReportViewModel>(
                    CachedSourceJournalEntries.Where(entry => entry.IsInvalid == false).Select(x => new JournalEntryReportViewModel(SelectedCube, x)));
            }

            if (SelectedReport.Id == ByAccountReportId)
            {
                // Each valid entry is added to one aggregate model; its ReportItems values become
                // the grid rows, and its account activity summaries feed the export.
                var reportData = new JournalEntryByAccountReportViewModel();

                CachedSourceJournalEntries
                    .Where(entry => entry.IsInvalid == false)
                    .ToList()
                    .ForEach(entry => reportData.AddEntryToReport(SelectedCube, entry));

                CachedSourceByAccountModel = reportData;

                ByAccountReportEntrySummaries = new(CachedSourceByAccountModel.ReportItems.Values);
            }
        }
    }

    /// <summary>
    /// Builds a NotEqual status filter whose parameter is the status's display name.
    /// </summary>
    private EntryStatusFilter GetExcludeStatusFilterForDescriptorsQuery(JournalEntryStatus status)
    {
        return new EntryStatusFilter
        {
            FilterOption = JournalEntryFilterOption.NotEqual,
            FilterParameter1 = status.GetDisplayName()
        };
    }

    /// <summary>
    /// The summary report gets a plain 'Export &lt;format&gt;' caption, and the other reports get
    /// '&lt;format&gt; Multi per &lt;itemType&gt;'; for example, ('PDF', 'Page') gives 'PDF Multi
    /// per Page'.
    /// </summary>
    private string GetMultiExportButtonCaption(string formatIndicator, string itemType)
    {
        if (SelectedReport?.Id == SummaryReportId)
        {
            return $@"Export {formatIndicator}";
        }

        return $@"{formatIndicator} Multi per {itemType}";
    }

    /// <summary>
    /// Dispatches on the selected report id. The report ids are distinct, so at most one branch
    /// runs, and no selection runs nothing.
    /// </summary>
    private async Task ExportReportData(JournalExportFormat format, bool multiPerSheet)
    {
        if (SelectedReport?.Id == SummaryReportId)
        {
            await ExportBySummaryDescriptors(format);
        }

        if (SelectedReport?.Id == ByNumberReportId)
        {
            await ExportByNumberEntries(format, multiPerSheet);
        }

        if (SelectedReport?.Id == ByAccountReportId)
        {
            await ExportByAccountSummaries(format, multiPerSheet);
        }
    }

    /// <summary>
    /// Dispatches to the run method for the selected report; each of those asks for confirmation
    /// and clears the old output before loading.
    /// </summary>
    private async Task RunSelectedReport()
    {
        if (SelectedReport?.Id == SummaryReportId)
        {
            await GetJournalSummaryReportData();
        }

        if (SelectedReport?.Id == ByNumberReportId)
        {
            await GetJournalByNumberReportData();
        }

        if (SelectedReport?.Id == ByAccountReportId)
        {
            await GetJournalByAccountReportData();
        }
    }

    /// <summary>
    /// True only when the current report's own collection exists and is not empty, so a report that
    /// has not run and a run that found nothing both give false.
    /// </summary>
    private bool DataDisplayedForSelectedReport()
    {
        if (SelectedReport?.Id == SummaryReportId &&
            SummaryReportDescriptors != null)
        {
            return SummaryReportDescriptors.Count > 0;
        }

        if (SelectedReport?.Id == ByNumberReportId &&
            ByNumberReportEntries != null)
        {
            return ByNumberReportEntries.Count > 0;
        }

        if (SelectedReport?.Id == ByAccountReportId &&
            ByAccountReportEntrySummaries != null)
        {
            return ByAccountReportEntrySummaries.Count > 0;
        }

        return false;
    }

    /// <summary>
    /// Recomputed on every read from the current filter fields.
    /// </summary>
    public int ActiveFilterCount => GetActiveFilterCount();

    public bool SelectedReportExecuted { get; set; }
    public bool HasActiveFilters => ActiveFilterCount > 0;

    public bool HasReportData => DataDisplayedForSelectedReport();

    /// <summary>
    /// The multiple-per-page or multiple-per-sheet export is offered only for reports that support
    /// export, other than the summary report.
    /// </summary>
    public bool HasMultipleExportOptions => ReportSupportsExport && SelectedReport?.Id != SummaryReportId;

    public bool ReportSupportsExport => SelectedReport != null && SelectedReport?.Id != ByAccountReportId;
    #endregion

    #endregion

    #region Services

    [Inject]
    private IJournalExportService _journalExportService { get; set; }

    [Inject]
    private IConfigurationDatabaseService _configurationDatabaseService { get; set; }

    /// <summary>
    /// Backs every cube, role, user and journal query in this view.
    /// </summary>
    [Inject]
    private ISoltaRoDataService _soltaRoDataService { get; set; }

    [Inject]
    private IJSRuntime JsRuntime { get; set; }

    /// <summary>
    /// Browser local storage that holds the saved report, cube and filter choices under
    /// SelectionSessionStateKey.
    /// </summary>
    [Inject]
    private ILocalStorageService _localStorage { get; set; }

    [Inject]
    private IDialogService _dialogService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    #endregion
}
