/*
 * The getters return the stored objects themselves, so callers edit the same lists. The setters
 * replace the cube id or element list, or replace one element per dimension and hierarchy.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession;

/// <summary>
/// Holds one user's session state in memory: the active cube, the selected elements (one per
/// dimension and hierarchy) and the journal filters and sort.
/// </summary>
public class UserSessionService : IUserSessionService
{
    /// <summary>
    /// Null until SetActiveCube is first called.
    /// </summary>
    private string _activeCube;
    private List<SessionElement> _sessionElements = new();
    /// <summary>
    /// Never reassigned, so callers change filters and sort only through the references the getters
    /// return.
    /// </summary>
    private readonly List<IJournalEntryFilter> _journalFilters = new();
    private readonly JournalEntrySortOption _journalEntriesSortOption = new();

    public UserSessionService()
    {
    }

    public string GetActiveCube() => _activeCube;

    public List<SessionElement> GetSessionElements() => _sessionElements;

    public List<IJournalEntryFilter> GetJournalFilters() => _journalFilters;

    public JournalEntrySortOption GetJournalEntriesSortOption() => _journalEntriesSortOption;

    public void SetActiveCube(string cubeId) => _activeCube = cubeId;

    public void SetSessionElement(string dimensionName, string hierarchy, string elementName)
    {
        // Removing first keeps one entry per dimension and hierarchy: setting "Region","Main" to
        // "North" then "South" leaves a single "South" entry.
        _sessionElements.RemoveAll(element => element.DimensionName == dimensionName && element.HierarchyName == hierarchy);
        _sessionElements.Add(new SessionElement { DimensionName = dimensionName, HierarchyName = hierarchy, ElementName = elementName });
    }

    /// <summary>
    /// Null becomes an empty list, so GetSessionElements never returns null; a non-null list is
    /// stored as given, not copied.
    /// </summary>
    public void SetSessionElements(List<SessionElement> sessionElements) => _sessionElements = sessionElements ?? new List<SessionElement>();
}
