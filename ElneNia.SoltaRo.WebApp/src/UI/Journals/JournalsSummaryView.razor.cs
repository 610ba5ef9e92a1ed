/*
 * Drives the journals summary for one selected cube. It checks the data connections, loads the
 * readable enabled cubes, lets the user pick session members, and passes them to the journal
 * editing service as the session. It then searches entries with filters built from that session
 * and applies approve, post, unpost or delete to the checked entries. Checks are kept as entry
 * numbers in SelectedEntryNumbers, and the user's rights come from ActiveUserRoles. Most actions
 * go through Run, which shows any error and re-renders.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.Journals;

/// <summary>
/// The journals tab: a cube and its session members, the entries found for them, the actions on
/// the checked entries, and the entries open for editing (through the user's journal editing
/// session).
/// </summary>
public partial class JournalsSummaryView : IDisposable
{
    [Parameter] public Func<string, Task> GoNavigate { get; set; }

    [Inject] private ISoltaRoDataService _soltaRoDataService { get; set; } = null!;
    [Inject] private IUserEditJEService _userEditJEService { get; set; } = null!;
    [Inject] private IUserNotifyService _notificationService { get; set; } = null!;

    private static readonly JournalEntryAction[] ListActions =
        [JournalEntryAction.Approve, JournalEntryAction.Post, JournalEntryAction.Unpost, JournalEntryAction.Delete];

    public bool IsSoltaRoConfigurationValid { get; set; }
    public List<CubeViewModel> JournalCubes { get; set; } = new();
    public string SelectedCubeId { get; set; }
    public CubeViewModel SelectedCube { get; set; }
    public ActiveUserRolesViewModel ActiveUserRoles { get; } = new();
    public string EntryNumberFilter { get; set; }
    public List<JournalEntryDescriptorItemViewModel> Descriptors { get; set; } = new();
    public HashSet<string> SelectedEntryNumbers { get; } = new();

    /// <summary>
    /// This is true for a cube that has no session dimensions, because All returns true on an empty
    /// sequence.
    /// </summary>
    public bool SessionSelectionsMade => SelectedCube != null && SelectedCube.SessionDimensions.All(d => !string.IsNullOrEmpty(d.SelectedMember));

    /// <summary>
    /// This is null when no open journal has the active unique id.
    /// </summary>
    public JournalEditItem ActiveItem => _userEditJEService.JournalEditItems.FirstOrDefault(x => x.UniqueId == _userEditJEService.ActiveJournalUniqueId);

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the early return, so Dispose always has a matching
        // subscription to remove.
        _userEditJEService.OnPropertiesUpdated += OnPropertiesUpdated;

        // If either connection fails, JournalCubes stays an empty list.
        IsSoltaRoConfigurationValid = _soltaRoDataService.IsPAConnectionValid() && _soltaRoDataService.IsSqlConnectionValid();
        if (!IsSoltaRoConfigurationValid) return;

        await Task.Run(() => JournalCubes = _soltaRoDataService.GetSoltaRoCubes().Values
            .Where(cube => cube.IsEnabled && cube.UserCanRead)
            .Select(cube => new CubeViewModel(cube, _soltaRoDataService)).ToList());
    }

    /// <summary>
    /// The event may be raised off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnPropertiesUpdated() => InvokeAsync(StateHasChanged);

    private async Task OnCubeChanged(ChangeEventArgs e)
    {
        // All selection state is cleared before the lookup, so an empty or unknown id leaves the
        // view without a cube, entries, checks or rights.
        SelectedCubeId = e.Value?.ToString();
        var cube = JournalCubes.FirstOrDefault(x => x.Id == SelectedCubeId);
        SelectedCube = null;
        Descriptors = new();
        SelectedEntryNumbers.Clear();
        ActiveUserRoles.Reset();
        if (cube == null) return;

        await Run(async () =>
        {
            // The members are read off the renderer's thread, which the journals service's calls
            // must not block.
            await Task.Run(() => cube.SessionDimensions.ForEach(d => _ = d.Members));
            // SelectedCube is set only after the members are loaded, so the view never shows a
            // cube whose member lists are still loading.
            SelectedCube = cube;
            var roles = await _soltaRoDataService.GetCubeAppRoles(SelectedCube.Name);
            // When no roles come back, the rights stay as Reset left them.
            if (roles != null) ActiveUserRoles.FromUserAppRoles(roles);
            // A session dimension with a single member needs no choice.
            foreach (var dimension in SelectedCube.SessionDimensions.Where(d => d.Members.Count == 1))
                dimension.SelectedMember = dimension.Members[0].Name;
            SetSession();
        });
    }

    private void OnSessionChanged(DimensionViewModel dimension, string member)
    {
        dimension.SelectedMember = member;
        Descriptors = new();
        SelectedEntryNumbers.Clear();
        SetSession();
    }

    /// <summary>
    /// Dimensions without a chosen member are left out. The hierarchy name is taken to be the same
    /// as the dimension name.
    /// </summary>
    private void SetSession() => _userEditJEService.SetSession(SelectedCube.Name, SelectedCube.SessionDimensions
        .Where(d => !string.IsNullOrEmpty(d.SelectedMember))
        .Select(d => new SessionElement { DimensionName = d.Name, HierarchyName = d.Name, ElementName = d.SelectedMember }).ToList());

    /// <summary>
    /// The entries of the session members whose number contains the filter text, deleted and
    /// invalid entries left out.
    /// </summary>
    private Task FindEntries() => Run(async () =>
    {
        // One Equal filter is added per session dimension. For example, a filter text of "12" adds
        // a Contains filter that matches entry numbers such as "0123".
        var filters = SelectedCube.SessionDimensions
            .Select(d => new DimensionMemberFilter { FilterOnObject = d.Name, FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = d.SelectedMember })
            .Cast<IJournalEntryFilter>().ToList();
        if (!string.IsNullOrEmpty(EntryNumberFilter))
            filters.Add(new EntryNumberFilter { FilterOption = JournalEntryFilterOption.Contains, FilterParameter1 = EntryNumberFilter });
        foreach (var status in new[] { JournalEntryStatus.Deleted, JournalEntryStatus.Invalid })
            filters.Add(new EntryStatusFilter { FilterOption = JournalEntryFilterOption.NotEqual, FilterParameter1 = status.GetDisplayName() });

        var result = await _soltaRoDataService.GetJournalDescriptors(SelectedCube.Name, filters,
            new JournalEntrySortOption { SortType = JournalEntrySortType.EntryNumberSort, SortAscending = true });
        Descriptors = result.Select(x => new JournalEntryDescriptorItemViewModel(SelectedCube.Name, x)).ToList();
        // Checks survive only on entries still listed. For example, checked {A, B} with found {B,
        // C} leaves {B}.
        SelectedEntryNumbers.IntersectWith(Descriptors.Select(x => x.EntryNumber));
    });

    private Task NewEntry() => Run(_userEditJEService.Create);

    private Task OpenEntry(string entryNumber) => Run(() => _userEditJEService.OpenJournal(entryNumber));

    private void ToggleSelection(string entryNumber, bool selected)
    {
        if (selected) SelectedEntryNumbers.Add(entryNumber);
        else SelectedEntryNumbers.Remove(entryNumber);
    }

    /// <summary>
    /// Each checked entry must have a status that allows the action, and the user the right to it
    /// (the own-entry right for entries the user saved last).
    /// </summary>
    private bool CanApply(JournalEntryAction action)
    {
        // With nothing checked this returns false, so the action buttons stay disabled.
        var selected = Descriptors.Where(x => SelectedEntryNumbers.Contains(x.EntryNumber)).ToList();
        return selected.Count > 0 && selected.All(x =>
        {
            // own is true when the active user saved the entry last. Delete has no separate
            // own-entry right.
            var own = x.LastAuthor == _soltaRoDataService.GetActiveUserId();
            return action switch
            {
                JournalEntryAction.Approve => CanApproveStatuses.Contains(x.Status) && (own ? ActiveUserRoles.CanApproveOwn : ActiveUserRoles.CanApprove),
                JournalEntryAction.Post => CanPostStatuses.Contains(x.Status) && (own ? ActiveUserRoles.CanPostOwn : ActiveUserRoles.CanPost),
                JournalEntryAction.Unpost => x.Status == JournalEntryStatus.Posted.GetDisplayName() && (own ? ActiveUserRoles.CanUnpostOwn : ActiveUserRoles.CanUnpost),
                _ => CanDeleteStatuses.Contains(x.Status) && ActiveUserRoles.CanDelete
            };
        });
    }

    private async Task UpdateSelectedEntries(JournalEntryAction action)
    {
        // The numbers are copied before the confirmation, so the request covers exactly the
        // entries the user confirmed.
        var numbers = SelectedEntryNumbers.ToList();
        if (!await _notificationService.ShowConfirm($"{action} Entries", $"Are you sure you want to {action.ToString().ToLower()} {numbers.Count} entries?"))
            return;

        await Run(async () =>
        {
            // An open editor of a changed entry is closed with it, so that it reopens with its new status.
            foreach (var number in numbers)
                await _userEditJEService.CloseJournal(number);

            // A single request carries every checked number mapped to the same action, together
            // with the current session members.
            var results = await _soltaRoDataService.UpdateEntries(SelectedCube.Name, new JournalEntriesUpdateRequestDto
            {
                SessionElements = SelectedCube.SessionDimensions.ToDictionary(d => d.Name, d => d.SelectedMember),
                EntryActions = numbers.ToDictionary(number => number, _ => action)
            });
            // Each failure appears on its own line as "number: message".
            var failed = results.Where(x => !x.UpdateResult).Select(x => $"{x.OriginalEntryNumber}: {x.UpdateErrorMessage}").ToList();
            if (failed.Count > 0)
                _notificationService.ShowWarning(string.Join("\n", failed));
            // The checks are cleared only when no exception is thrown, because an exception skips
            // this line and Run catches it.
            SelectedEntryNumbers.Clear();
        });
        // The search runs again even after a failure, so the list shows each entry's current
        // status.
        await FindEntries();
    }

    /// <summary>Runs the work and shows its error, if any, to the user.</summary>
    private async Task Run(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
        // This runs after both success and failure, so the view always reflects the state after
        // the work.
        StateHasChanged();
    }

    public void Dispose() => _userEditJEService.OnPropertiesUpdated -= OnPropertiesUpdated;
}
