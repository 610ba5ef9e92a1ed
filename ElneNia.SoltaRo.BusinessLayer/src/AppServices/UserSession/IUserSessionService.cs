/*
 * Internal per-user session state: the active cube id, the chosen session elements, the journal
 * filters and the journal sort option.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession;

internal interface IUserSessionService
{
    string GetActiveCube();

    List<SessionElement> GetSessionElements();

    List<IJournalEntryFilter> GetJournalFilters();
    JournalEntrySortOption GetJournalEntriesSortOption();

    void SetActiveCube(string cubeId);

    /// <summary>
    /// Elements are set one at a time by dimension, hierarchy and element name, or as a whole list.
    /// </summary>
    void SetSessionElement(string dimensionName, string hierarchy, string elementName);
    void SetSessionElements(List<SessionElement> sessionElements);
}
